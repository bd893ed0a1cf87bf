/*
 * Checks Yuk and Istemci.yukUret on their own, reseeding the shared Yuk.r wherever sizes or kinds
 * are drawn so that the results repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace mGPUpipeline.Tests
{
    public class YukTests
    {
        [Fact]
        public void yukUret_olasilikBirseHepSifirsaHicUretir()
        {
            Istemci istemci = new Istemci();
            istemci.yukCesitleri = new IslemTuru[] { IslemTuru.MatrisCarpimi, IslemTuru.ResimIsleme, IslemTuru.ParcacikFizigi };
            istemci.yukOlasiliklari = new float[] { 1f, 0f, 1f };
            for (int k = 0; k < 50; k++)
            {
                istemci.yukUret();
                // Each of the 50 calls must leave exactly these two loads, in this order. The kind
                // with probability 0 never appears, and yukler does not grow from one call to the
                // next.
                Assert.Equal(new List<IslemTuru> { IslemTuru.MatrisCarpimi, IslemTuru.ParcacikFizigi }, istemci.yukler.Select(y => y.islemTuru).ToList());
            }
        }

        [Theory]
        [InlineData((int)IslemTuru.MatrisCarpimi, 768, 1792, 256)]
        [InlineData((int)IslemTuru.ResimIsleme, 256, 1792, 256)]
        [InlineData((int)IslemTuru.ParcacikFizigi, 2560, 51200, 2560)]
        public void yuk_boyutlariTureGore(int tur, int enKucuk, int enBuyuk, int adim)
        {
            Yuk.r = new Random(1);
            SortedSet<int> boyutlar = new SortedSet<int>();
            for (int k = 0; k < 1000; k++)
                boyutlar.Add(new Yuk((IslemTuru)tur).islemBoyutu);
            // Every size from enKucuk to enBuyuk in steps of adim must appear in 1000 draws, and
            // no other size may appear. For example, 768 to 1792 by 256 gives 5 sizes, 256 to 1792
            // gives 7, and 2560 to 51200 gives 20.
            Assert.Equal(Enumerable.Range(0, (enBuyuk - enKucuk) / adim + 1).Select(i => enKucuk + i * adim), boyutlar);
        }

        [Fact]
        public void yuk_turVerilmezseGercekBirTurSecer()
        {
            Yuk.r = new Random(1);
            HashSet<IslemTuru> turler = new HashSet<IslemTuru>();
            for (int k = 0; k < 100; k++)
                turler.Add(new Yuk().islemTuru);
            Assert.Equal(new HashSet<IslemTuru> { IslemTuru.MatrisCarpimi, IslemTuru.ResimIsleme }, turler);
        }
    }
}
