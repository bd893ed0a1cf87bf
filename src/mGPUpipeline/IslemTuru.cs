/*
 * Names the kinds of work a Yuk or an Istemci's yukCesitleri can hold.
 */
namespace mGPUpipeline
{
    enum IslemTuru
    {
        MatrisCarpimi,
        ResimIsleme,
        ParcacikFizigi,
        IslemYok
    }
}
