/*
 * A single job: its type comes from the caller or, by default, a random pick, and its size is
 * drawn per type in steps of 256 or 2560.
 */
using System;

namespace mGPUpipeline
{
    class Yuk
    {
        public IslemTuru islemTuru { get; set; }
        public int islemBoyutu { get; set; }

        public static Random r = new Random();

        public Yuk(IslemTuru islemTuruParametre=IslemTuru.IslemYok)
        {
            if (islemTuruParametre == IslemTuru.IslemYok)
                islemTuru = (IslemTuru)r.Next(0,2);
            else
                islemTuru = islemTuruParametre;

            if (islemTuru==IslemTuru.MatrisCarpimi)
            {
                // Random.Next excludes its upper bound, so Next(3, 8) gives 3 to 7 and sizes 768
                // to 1792; Next(1, 21) gives particle counts 2560 to 51200.
                islemBoyutu = 256 * r.Next(3, 8); // boyut 768-1792
            }
            else if (islemTuru == IslemTuru.ResimIsleme)
            {
                islemBoyutu = 256 * r.Next(1,8); // boyut 256-1792
            }
            else if (islemTuru == IslemTuru.ParcacikFizigi)
            {
                islemBoyutu = 256 * 10 * r.Next(1, 21); // parcacik sayisi 2560-51200
            }
        }
    }
}
