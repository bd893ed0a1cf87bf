/*
 * Runs Motor against OpenCL. One test feeds 24 loads from three clients through yukle and checks
 * the summary Motor writes into Form1.durum. The other reads Motor's private gpuData, fills a
 * matrix load by hand and checks what hesapla leaves there. Both reseed the shared Yuk.r so that
 * load sizes repeat from run to run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Cekirdekler.ClArrays;
using Xunit;

namespace mGPUpipeline.Tests
{
    public class MotorTests
    {
        // "Hesaplamaya Başla": loads of all three kinds go through Motor to OpenCL and come back to the form
        [Fact]
        public void yukle_yirmiDortYukuHesaplarVeFormaYazar()
        {
            Yuk.r = new Random(795); // small loads
            Form1 form = new Form1();
            Dictionary<String, int> tamamlananIsler = new Dictionary<String, int>();
            Motor motor = new Motor(tamamlananIsler, form);

            Istemci taek = Istemci.TAEK();
            // With every probability at 1, each yukle call is expected to add one load per entry,
            // so 4 rounds give 4 x 3 = 12, 4 x 1 = 4 and 4 x 2 = 8, the counts in the lines
            // asserted below.
            taek.yukOlasiliklari = new float[] { 1f, 1f, 1f };
            Istemci izmirEkonomi = Istemci.IzmirEkonomiUniversitesi();
            izmirEkonomi.yukOlasiliklari = new float[] { 1f };
            Istemci foto = Istemci.FotoDravelin();
            foto.yukOlasiliklari = new float[] { 1f, 1f };
            try
            {
                for (int k = 0; k < 4; k++) // 6 loads a round: the 24th runs hesapla
                {
                    motor.yukle(taek, 1000.0);
                    motor.yukle(izmirEkonomi, 1000.0);
                    motor.yukle(foto, 1000.0);
                }
            }
            finally
            {
                motor.temizle();
            }

            // Three entries, as many as the clients fed.
            Assert.Equal(3, tamamlananIsler.Count);
            String[] satirlar = new String[]
            {
                taek.adi + ":  parçacık fiziği (işlem boyutu=2560 - 51200) x12",
                izmirEkonomi.adi + ":  matris çarpımı (işlem boyutu=768x768 - 1792x1792) x4",
                foto.adi + ":  resim işleme (işlem boyutu=256x256 - 1792x1792) x8"
            };
            foreach (String satir in satirlar)
                Assert.Contains(satir, form.durum);
            // Each average figure must have exactly five digits before its one decimal, as in
            // 12345.6, so a four- or six-digit value fails.
            Assert.Matches(@"Ortalama Performans:\s+\d{5}\.\d Gflop/s\s+\d{5}\.\d MB/s", form.durum);
        }

        // a matrix load writes A*B over B: with A = I the load's first third comes back unchanged
        [Fact]
        public void hesapla_matrisCarpiminiDogruHesaplar()
        {
            Yuk.r = new Random(795); // 768x768
            Motor motor = new Motor(new Dictionary<String, int>(), new Form1());
            Istemci izmirEkonomi = Istemci.IzmirEkonomiUniversitesi();
            izmirEkonomi.yukOlasiliklari = new float[] { 1f };
            // gpuData is a non-public instance property of Motor, so it is read by reflection.
            ClArray<float>[] gpuData = (ClArray<float>[])typeof(Motor).GetProperty("gpuData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(motor);
            try
            {
                motor.yukle(izmirEkonomi, 1000.0);
                int n = izmirEkonomi.yukler[0].islemBoyutu;
                ClArray<float> m1m2m3 = gpuData[1];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                    {
                        // The first n x n block is not symmetric: (0,1) holds 2 and (1,0) holds 1,
                        // so a transposed result would not match. The second block, from n*n on,
                        // is the identity.
                        m1m2m3[j + n * i] = (i + 2 * j) % 5;
                        m1m2m3[n * n + j + n * i] = (i == j) ? 1f : 0f;
                    }
                motor.hesapla();
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        Assert.Equal((i + 2 * j) % 5, m1m2m3[j + n * i]);
            }
            finally
            {
                motor.temizle();
            }
        }
    }
}
