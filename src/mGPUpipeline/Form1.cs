/*
 * Runs a one-shot load test: clicking the button hides it and starts a background loop that, for
 * sixty seconds, keeps asking a Motor to generate and run GPU jobs for a growing set of clients.
 * The form only displays results: Motor's completion callbacks write durum and invalidate the
 * form, and OnPaint draws that text. Process affinity is set in the constructor, before any work
 * starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace mGPUpipeline
{
    public partial class Form1 : Form
    {
        private Motor motor { get; set; }
        /// <summary>
        /// Completion counts keyed by client-and-job label; created in DoWork and handed by
        /// reference to Motor, whose callbacks increment it under Motor's lock.
        /// </summary>
        private Dictionary<String, int> tamamlananIsler { get; set; }
        
        /// <summary>
        /// Status text written by Motor's completion callbacks; null until the first job completes,
        /// and then OnPaint draws nothing.
        /// </summary>
        public String durum { get; set; }


        private void cpuHazirla() // islemci cekirdeklerini kisitla
        {

            // The loop sets the lowest cekirdekSayisi bits, one per logical processor: with 4
            // processors it adds 1, 2, 4 and 8, giving 15 (binary 1111).
            long cekirdekSayisi=Environment.ProcessorCount; // islemci cekirdegi sayisi

            long cekirdekMaskesi = 0;
            long bit = 1;
            for (long k = 0; k < cekirdekSayisi; k++)
            {
                cekirdekMaskesi += bit;
                bit *= 2;
            }

            System.Diagnostics.Process.GetCurrentProcess().ProcessorAffinity = (IntPtr)cekirdekMaskesi; // izin verilen cekirdekler
        }


        public Form1()
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            // UserPaint and AllPaintingInWmPaint send drawing through OnPaint, and double
            // buffering keeps the frequent repaints from flickering.
            this.SetStyle(ControlStyles.ContainerControl |
                          ControlStyles.UserPaint |
                          ControlStyles.ResizeRedraw |
                          ControlStyles.SupportsTransparentBackColor |
                          ControlStyles.AllPaintingInWmPaint |
                          ControlStyles.OptimizedDoubleBuffer
                          , true);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;

            cpuHazirla(); // cpu kaynaklarini ayir
        }



        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.durum != null)
            {
                e.Graphics.DrawString(this.durum, this.Font, Brushes.Black, 0.0f, 0.0f);
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread, so it may block: Motor.yukle waits on the GPUs
        /// every 24th job.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            if (tamamlananIsler == null)
                tamamlananIsler = new Dictionary<string, int>();

            motor = new Motor(tamamlananIsler, this);

            // yuk basvurularinin istemcileri
            Istemci taek = Istemci.TAEK();
            Istemci izmirEkonomi = Istemci.IzmirEkonomiUniversitesi();
            Istemci hacettepe = Istemci.HacettepeUniversitesi();
            Istemci foto = Istemci.FotoDravelin();
            Istemci vallenia = Istemci.StudyoVallenia();
            Istemci ege = Istemci.EgeUniversitesi();
            Istemci egeSanat = Istemci.EgeUniversitesiSanat();
            Istemci egeBilgisayar = Istemci.EgeUniversitesiBilgisayar();

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Each pass gives every client that has started a chance to submit jobs: vallenia from
            // 0 s, then ege at 7 s, taek 12 s, egeSanat 20 s, izmirEkonomi 25 s, hacettepe 28 s,
            // egeBilgisayar 35 s and foto 45 s. There is no sleep; the pace is set by yukle.
            while (sw.Elapsed.TotalMilliseconds < 60 * 1000)
            {
                motor.yukle(vallenia, sw.Elapsed.TotalMilliseconds);

                if (sw.Elapsed.TotalMilliseconds > 7*1000)
                {
                    motor.yukle(ege, sw.Elapsed.TotalMilliseconds);
                }
                if (sw.Elapsed.TotalMilliseconds > 12 * 1000)
                {
                    motor.yukle(taek, sw.Elapsed.TotalMilliseconds);
                }
                if (sw.Elapsed.TotalMilliseconds > 20 * 1000)
                {
                    motor.yukle(egeSanat,sw.Elapsed.TotalMilliseconds);
                }
                if (sw.Elapsed.TotalMilliseconds > 25* 1000)
                {
                    motor.yukle(izmirEkonomi,sw.Elapsed.TotalMilliseconds);
                }
                if (sw.Elapsed.TotalMilliseconds > 28 * 1000)
                {
                    motor.yukle(hacettepe,sw.Elapsed.TotalMilliseconds);
                }
                if (sw.Elapsed.TotalMilliseconds > 35 * 1000)
                {
                    motor.yukle(egeBilgisayar,sw.Elapsed.TotalMilliseconds);
                }
                if (sw.Elapsed.TotalMilliseconds > 45 * 1000)
                {
                    motor.yukle(foto,sw.Elapsed.TotalMilliseconds);
                }
                

                // Percent of the 60 s window: 30,000 ms gives 50; the clamp covers a last pass
                // that overshoots 60 s.
                int ilerleme = (int)((sw.Elapsed.TotalMilliseconds / 60.0 / 1000.0) * 100.0);
                if (ilerleme > 100)
                    ilerleme = 100;

                // The bar belongs to the UI thread, so it is updated through Invoke, which waits
                // for the update.
                progressBar1.Invoke((MethodInvoker)(()=>{
                     progressBar1.Maximum = 100;
                     progressBar1.Step = 1;
                     progressBar1.Value = ilerleme; 
                }));
            }
            
            sw.Stop();
            Console.WriteLine(sw.Elapsed.TotalMilliseconds);
            motor.temizle();
            Console.WriteLine(sw.Elapsed.TotalMilliseconds);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            button1.Invoke((MethodInvoker)(()=>
            {
                button1.Visible = false; // butonu gizle
            }));
            // Hiding the button first keeps it from being clicked again, since RunWorkerAsync
            // throws while the worker is busy.
            backgroundWorker1.RunWorkerAsync();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ends the whole process at once, stopping the worker loop wherever it is, without
            // temizle running.
            Environment.Exit(0); // stabil kapatamiyor
        }

        private void progressBar1_Click(object sender, EventArgs e)
        {

        }

    }
}
