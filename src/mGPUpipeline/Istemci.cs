/*
 * Models a client that submits GPU jobs at random: yukCesitleri and yukOlasiliklari are parallel
 * arrays, and each yukUret call gives every entry one independent draw, creating a Yuk of that
 * type when the draw falls under its probability. The result replaces yukler, which Motor.yukle
 * reads right after. The static factories build fixed profiles with a display name, job types and
 * chances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace mGPUpipeline
{
    class Istemci
    {
        public String adi { get; set; }
        public IslemTuru[] yukCesitleri { get; set; }
        /// <summary>
        /// Chance per entry, between 0 and 1; must be at least as long as yukCesitleri, since
        /// yukUret indexes both with the same k.
        /// </summary>
        public float[] yukOlasiliklari { get; set; }
        public Yuk[] yukler { get; set; }

        /// <summary>
        /// Per-instance generator used only by yukUret.
        /// </summary>
        private Random r = new Random();

        /// <summary>
        /// Replaces yukler on every call; when no draw succeeds it becomes an empty array, so
        /// callers get zero jobs rather than null. Example for TAEK: draws 0.10, 0.30 and 0.02
        /// against 0.15, 0.18 and 0.05 create two jobs, from entries 0 and 2.
        /// </summary>
        public void yukUret()
        {
            List<Yuk> gecici = new List<Yuk>();
            for (int k = 0; k < yukCesitleri.Length; k++)
            {
                double rnd = r.NextDouble();
                if (rnd < yukOlasiliklari[k])
                {
                    Yuk y = new Yuk(yukCesitleri[k]);
                    gecici.Add(y);
                }
            }
            yukler = gecici.ToArray();
        }

        public static Istemci TAEK()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "Türkiye Atom Enerjisi Kurumu - Plazma ve Füzyon Çalışmaları";
            // Repeating a type gives it several separate chances per call: here 0 to 3 particle
            // jobs, 0.38 on average.
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.ParcacikFizigi, IslemTuru.ParcacikFizigi, IslemTuru.ParcacikFizigi };
            istemci.yukOlasiliklari = new float[] { 0.15f, 0.18f, 0.05f };

            return istemci;
        }

        public static Istemci IzmirEkonomiUniversitesi()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "İzmir Ekonomi Üniversitesi - Matematik";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.MatrisCarpimi };
            istemci.yukOlasiliklari = new float[] { 0.08f };

            return istemci;
        }

        public static Istemci HacettepeUniversitesi()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "Hacettepe Üniversitesi - Fizik Mühendisliği";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.MatrisCarpimi, IslemTuru.ParcacikFizigi };
            // Mixed profile: one matrix chance and one particle chance, each drawn on its own.
            istemci.yukOlasiliklari = new float[] { 0.03f, 0.12f };

            return istemci;
        }

        public static Istemci EgeUniversitesi()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "Ege Üniversitesi - Fizik ";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.ParcacikFizigi, IslemTuru.ParcacikFizigi};
            istemci.yukOlasiliklari = new float[] { 0.11f, 0.17f };

            return istemci;
        }

        public static Istemci EgeUniversitesiSanat()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "Ege Üniversitesi - Güzel Sanatlar Eğitimi ";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.ResimIsleme};
            istemci.yukOlasiliklari = new float[] { 0.08f };

            return istemci;
        }
        public static Istemci EgeUniversitesiBilgisayar()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "Ege Üniversitesi - Bilgisayar Mühendisliği ";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.MatrisCarpimi, IslemTuru.MatrisCarpimi, IslemTuru.MatrisCarpimi };
            // Three matrix chances, 0.14 jobs per call on average.
            istemci.yukOlasiliklari = new float[] { 0.05f, 0.08f, 0.01f };

            return istemci;
        }

        

        public static Istemci FotoDravelin()
        {
            Istemci istemci = new Istemci();
            istemci.adi = "Foto Dravelin - Panoramik Albüm";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.ResimIsleme, IslemTuru.ResimIsleme };
            // Two image chances of 0.1, so 0 to 2 image jobs per call.
            istemci.yukOlasiliklari = new float[] { 0.1f , 0.1f};

            return istemci;
        }

        public static Istemci StudyoVallenia()
        {
            Istemci istemci = new Istemci();
            // This name is the label under which this profile's jobs are counted on the form.
            istemci.adi = "Stüdyo Selsara - Doğa Çekimleri";
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.ResimIsleme};
            istemci.yukOlasiliklari = new float[] { 0.15f};

            return istemci;
        }
    }
}
