/*
 * Turns client jobs into OpenCL work on the detected GPUs through the Cekirdekler library. The
 * constructor allocates 24 reusable buffer slots, each a float data array plus an int parameter
 * array, and builds a device pool from the kernel source in kerneller. yukle draws a client's
 * jobs, claims one slot per job round-robin, writes the size to parameter 0, sets transfer flags,
 * builds tasks with a completion callback and feeds them to hesapHavuzu. After every 24 jobs
 * hesapla runs that pool on the devices and waits; temizle disposes the device pool.
 */
using Cekirdekler;
using Cekirdekler.ClArrays;
using Cekirdekler.Hardware;
using Cekirdekler.Pipeline;
using Cekirdekler.Pipeline.Pool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace mGPUpipeline
{
    class Motor
    {
        public ClDevices aygitlarGPU { get; set; }

        public ClDevicePool aygitHavuzu { get; set; }

        /// <summary>
        /// Collects the tasks of the current batch; hesapla replaces it with a fresh pool after
        /// each run.
        /// </summary>
        public ClTaskPool hesapHavuzu { get; set; }

        /// <summary>
        /// OpenCL C source given to the device pool; every kernel takes a float data buffer and an
        /// int buffer whose element 0 is the size n. The image kernels use three n*n blocks:
        /// resimHarmanla averages blocks 0 and 1 into block 2, resimCevir copies block 2 transposed
        /// into block 1, and resimBulaniklastir sums a 21x21 window of block 1 into block 0 where
        /// 15 &lt; i &lt; n-15 and 15 &lt; j &lt; n-15, writing 0 elsewhere.
        /// </summary>
        private String kerneller
        { 
            get
            {
                // The matrix kernels also use three n*n blocks: matrisTranspozB copies block 0
                // transposed into block 2, and matrisCarpAB maps each 256-item work-group to one
                // 16x16 tile, accumulates products of 16x16 local tiles read from blocks 2 and 1
                // in four partial sums, and writes their total into block 0, so n must be a
                // multiple of 16. The n-body kernels see six n-long arrays x, y, z, vx, vy, vz;
                // the +0.01f keeps the self-term (dx=dy=dz=0) from dividing by zero.
                return 
                @"
                    // matris

                    // ikinci matrisin transpozu alınırak çarpıma hazırlanmış olur
                    __kernel void matrisTranspozB(__global float* m1m2m3, __global int* parametreler)
                    {
                        
                        int n=parametreler[0];
                        int i=get_global_id(0)%n;
                        int j=get_global_id(0)/n;
                        m1m2m3[n*n*2+j+n*i]=m1m2m3[i+n*j];
                    }
                    __kernel void matrisCarpAB(__global float* m1m2m3, __global int* parametreler)
                    {
                        int i=get_global_id(0);

                        int n=parametreler[0];
                        int lx=i%16;
                        int ly=(i/16)%16;
                        int nsb=n/16;
                        int gx=lx+16*((i/256)%nsb);
                        int gy=ly+16*((i/256)/nsb);
                        int ind=gx+gy*n;
                        
                        __local float a[16][16];
                        __local float b[16][16];
                        float c=0.0f;
                        float c2=0.0f;
                        float c3=0.0f;
                        float c4=0.0f;

                        for(int k=0;k<nsb;k++)
                        {

                            barrier(CLK_LOCAL_MEM_FENCE);
                            a[lx][ly]=m1m2m3[n*n*2+(gx-lx+ly)*n+k*16+lx];
                            b[lx][ly]=m1m2m3[n*n+gy*n+k*16+lx];
                            
                            barrier(CLK_LOCAL_MEM_FENCE);
                            c+=a[0][lx]*b[0][ly];
                            c2+=a[1][lx]*b[1][ly];
                            c3+=a[2][lx]*b[2][ly];
                            c4+=a[3][lx]*b[3][ly];
                            c+=a[4][lx]*b[4][ly];
                            c2+=a[5][lx]*b[5][ly];
                            c3+=a[6][lx]*b[6][ly];
                            c4+=a[7][lx]*b[7][ly];
                            c+=a[8][lx]*b[8][ly];
                            c2+=a[9][lx]*b[9][ly];
                            c3+=a[10][lx]*b[10][ly];
                            c4+=a[11][lx]*b[11][ly];
                            c+=a[12][lx]*b[12][ly];
                            c2+=a[13][lx]*b[13][ly];
                            c3+=a[14][lx]*b[14][ly];
                            c4+=a[15][lx]*b[15][ly];

                            
                        }
                        m1m2m3[ind]=c+c2+c3+c4;
                        
                    }

                    // nbody
                    __kernel void nbodyKuvvet(__global float* xyzvxvyvz, __global int* parametreler)
                    {
                        int i=get_global_id(0);
                        int n=parametreler[0];
                        float x0=xyzvxvyvz[i];
                        float y0=xyzvxvyvz[i+n];
                        float z0=xyzvxvyvz[i+n*2];
                        float fx0=0.0f;float fy0=0.0f;float fz0=0.0f;
                        for(int j=0;j<n;j++)
                        {
                            float dx=x0-xyzvxvyvz[j];
                            float dy=y0-xyzvxvyvz[j+n];
                            float dz=z0-xyzvxvyvz[j+n*2];
                            float r=sqrt(dx*dx+dy*dy+dz*dz);
                            r=1.0f/(r*r*r+0.01f);
                            fx0+=dx*r;
                            fy0+=dy*r;
                            fz0+=dz*r;
                        }
                        xyzvxvyvz[i+n*3]+=fx0;
                        xyzvxvyvz[i+n*4]+=fy0;
                        xyzvxvyvz[i+n*5]+=fz0;
                    }

                    __kernel void nbodyHareket(__global float* xyzvxvyvz, __global int* parametreler)
                    {
                        int i=get_global_id(0);
                        int n=parametreler[0];
                        xyzvxvyvz[i]+=xyzvxvyvz[i+n*3];
                        xyzvxvyvz[i+n]+=xyzvxvyvz[i+n*4];
                        xyzvxvyvz[i+n*2]+=xyzvxvyvz[i+n*5];
                    }

                    // resim

                    // %50 blend işlemi
                    __kernel void resimHarmanla(__global float * r1r2r3, __global int* parametreler)
                    {
                        int n=parametreler[0];
                        int i=get_global_id(0)%n;
                        int j=get_global_id(0)/n;
                        r1r2r3[n*n*2+i+n*j]=(r1r2r3[n*n+i+n*j]+r1r2r3[i+n*j])/2;
                    }
                    __kernel void resimCevir(__global float* r1r2r3, __global int* parametreler)
                    {
                        int n=parametreler[0];
                        int i=get_global_id(0)%n;
                        int j=get_global_id(0)/n;
                        
                        r1r2r3[n*n+i+n*j]=r1r2r3[n*n*2+j+n*i];
                    }

                    // Gauss yöntemiyle yapılacak
                    __kernel void resimBulaniklastir(__global float* r1r2r3, __global int* parametreler)
                    {
                        int n=parametreler[0];
                        int i=get_global_id(0)%n;
                        int j=get_global_id(0)/n;
                        float ortalama=0.0f;
                        int n2=n*n;
                        if((i>15) && (i<(n-15)) && (j>15) && (j<(n-15)))
                        {
                            int xl=i-10;
                            int yl=j-10;
                            int xh=i+10;
                            int yh=j+10;
                            for(int x=xl;x<=xh;x++)
                                for(int y=yl;y<=yh;y++)
                            {
                                  ortalama+=((r1r2r3[n2+x+n*y])*0.0001f);
                            }
                        }
                        r1r2r3[i+n*j]=(ortalama/3600.0f);
                    }
                    ";
               }
        }

        /// <summary>
        /// Each data array holds 1792*1792*3 floats: three blocks of the largest matrix or image
        /// size, well above the 6*51200 floats of the largest n-body job.
        /// </summary>
        private ClArray<float>[] gpuData { get; set; }
        /// <summary>
        /// Only element 0, the size n, is written per job and read by the kernels.
        /// </summary>
        private ClArray<int>[] gpuParametre { get; set; }

        /// <summary>
        /// Label of each slot's current job, read by its callback as the key into tamamlananIsler.
        /// </summary>
        private String[] istemciAdi { get; set; }

        /// <summary>
        /// Guards the counts, totals and status text in the completion callbacks.
        /// </summary>
        public Object kilit { get; set; }

        private Queue<Yuk> siradakiYukler { get; set; }

        private Dictionary<String, int> tamamlananIsler { get; set; }

        /// <summary>
        /// Running totals over every completed job since construction, the basis of the average
        /// Gflop/s and MB/s shown.
        /// </summary>
        double toplamFlop, toplamBayt;
        /// <summary>
        /// Sum of the millisecond values returned by aygitHavuzu.finish.
        /// </summary>
        int toplamMs;
        bool hesaplandi;

        private Form form { get; set; }

        public Motor(Dictionary<String, int> tamamlananIslerParametre,Form formParametre)
        {
            form = formParametre;
            tamamlananIsler = tamamlananIslerParametre;
            siradakiYukler = new Queue<Yuk>();

            this.kilit = new Object();

            gpuData = new ClArray<float>[24];
            gpuParametre = new ClArray<int>[24];
            istemciAdi = new String[24];

            for (int i = 0; i < 24; i++)
            {
                // Flags set here are starting values only; yukle sets read, write and partialRead
                // again for each job placed in a slot.
                gpuData[i] = new ClArray<float>(1792 * 1792 * 3, 4096);
                gpuData[i].partialRead = true;
                gpuData[i].read = true;
                gpuData[i].write = true;
                gpuData[i].zeroCopy = true;

                gpuParametre[i] = new ClArray<int>(16 + 16 + 16+ 16, 4096);
                gpuParametre[i].read = true;
                gpuParametre[i].write = false;
                gpuParametre[i].partialRead = false;
                gpuParametre[i].zeroCopy = true;
                gpuParametre[i].readOnly = true;

                istemciAdi[i] = "";
            }
            // Every GPU from every OpenCL platform joins one pool, which receives the kernel
            // source before any device is added.
            aygitlarGPU = ClPlatforms.all().gpus(false);
            aygitHavuzu = new ClDevicePool(ClDevicePoolType.DEVICE_COMPUTE_AT_WILL, kerneller, true, 3);

            for(int k=0;k< aygitlarGPU.Length;k++)
            {
                aygitHavuzu.addDevice(aygitlarGPU[k]);
                GC.Collect();
            }

            // Empty pool for the first batch.
            hesapHavuzu = new ClTaskPool();
        }

        private int indisSayac { get; set; }

        /// <summary>
        /// Increments before taking the remainder, giving 1, 2, ..., 23, 0, 1, ... Since yukle
        /// counts jobs in step with this and flushes after every 24, the 24 jobs of a batch get 24
        /// distinct slots.
        /// </summary>
        private int siradakiDiziIndisi()
        {
            indisSayac++;
            return indisSayac % 24;
        }

        private int yuklemeSayac { get; set; }

        /// <summary>
        /// zaman is the caller's elapsed run time in ms; each callback captures it and divides the
        /// totals by it, so the rates are measured up to submission, not completion.
        /// </summary>
        public void yukle(Istemci istemci,double zaman)
        {
            // Regenerates istemci.yukler, so a client may add zero or several jobs per call.
            istemci.yukUret();

            for (int y = 0; y < istemci.yukler.Length; y++)
            {
                Yuk yuk = istemci.yukler[y];
                
                // One work-item per particle: the global size islemBoyutu is a multiple of 2560,
                // hence of the 256 local size, and the task runs nbodyKuvvet then nbodyHareket on
                // the slot.
                if(yuk.islemTuru==IslemTuru.ParcacikFizigi)
                {
                    int indis = siradakiDiziIndisi();

                    gpuParametre[indis][0] = yuk.islemBoyutu;
                    
                    this.istemciAdi[indis] = istemci.adi + ":  parçacık fiziği (işlem boyutu=2560 - 51200)";

                    
                    // Six elements per work-item match the six values per particle (x, y, z, vx,
                    // vy, vz).
                    gpuData[indis].numberOfElementsPerWorkItem = 6; 
                    gpuData[indis].read = true; 
                    gpuData[indis].partialRead = true; 
                    gpuData[indis].write = true; 
                    gpuParametre[indis].read = true; 
                    gpuParametre[indis].write = false;

                    ClTask task1;
                    task1 = gpuData[indis].nextParam(gpuParametre[indis]).task(indis, "nbodyKuvvet nbodyHareket", yuk.islemBoyutu, 256, 0, false, true, 4);
                    task1.type = ClTaskType.TASK_COMPLETE;
                    task1.setCallBack((MethodInvoker)(() =>
                    {
                        // The count, totals and status text are updated together under kilit so
                        // each callback publishes a matching set.
                        lock (kilit)
                        {
                           // The first completion of a label adds it with count 1; later ones
                           // increment it.
                           if (this.tamamlananIsler.ContainsKey(this.istemciAdi[indis]))
                                this.tamamlananIsler[this.istemciAdi[indis]]++;
                           else
                               this.tamamlananIsler.Add(this.istemciAdi[indis], 1);

                            String[] isimler = this.tamamlananIsler.Keys.ToArray();
                            // Example for n=2560: bytes 2560*6*4*2 = 122,880; flops 2560*2560*16 =
                            // 104,857,600.
                            this.toplamBayt += (yuk.islemBoyutu) * 6.0 * 4.0 * 2.0; // (x,y,z,vx,vy,vz) hesap + hareket
                            this.toplamFlop += (double)yuk.islemBoyutu * yuk.islemBoyutu * 16.0;  // n^2 , 16 flop (yapay tahmin)
                            // The status lists every label with its count, then totals divided by
                            // zaman in seconds, printed with at least five integer digits and one
                            // decimal: 9.06e9 flops at zaman=3000 gives 00003.0 Gflop/s; bytes are
                            // divided by 1,048,576 for MB/s.
                            var sb = new StringBuilder();
                            for (int k = 0; k < isimler.Length; k++)
                                sb.AppendLine(isimler[k] + " x" + this.tamamlananIsler[isimler[k]]);
                            (this.form as Form1).durum = sb.ToString() + Environment.NewLine + "Ortalama Performans:" + Environment.NewLine + string.Format("{0:00000.0}", this.toplamFlop / 1000000000.0 / ((zaman) / 1000.0)) + " Gflop/s" + Environment.NewLine + string.Format("{0:00000.0}", this.toplamBayt / 1048576.0 / ((zaman) / 1000.0)) + " MB/s";

                            // Triggers a repaint so OnPaint draws the new durum.
                            this.form.Invalidate();
                        }
                        
                    }));

                    // Queued only; nothing runs until hesapla.
                    hesapHavuzu.feed(task1);
                    
                }
                

                // Two tasks share one slot: matrisTranspozB fills block 2, then matrisCarpAB
                // writes block 0, both over n*n work-items with n from 768 to 1792, a multiple of
                // 256.
                if (yuk.islemTuru == IslemTuru.MatrisCarpimi)
                {
                    int indis = siradakiDiziIndisi();

                    gpuParametre[indis][0] = yuk.islemBoyutu;
                    this.istemciAdi[indis] = istemci.adi + ":  matris çarpımı (işlem boyutu=768x768 - 1792x1792)";
                    gpuData[indis].numberOfElementsPerWorkItem = 3;
                    gpuData[indis].read = true;
                    gpuData[indis].partialRead = true;
                    gpuData[indis].write = false;
                    gpuParametre[indis].read = true;
                    gpuParametre[indis].write = false;

                    ClTask task1;

                    // Built with three elements per work-item, spanning all three n*n blocks, and
                    // with write off.
                    task1 = gpuData[indis].nextParam(gpuParametre[indis]).task(indis, "matrisTranspozB", yuk.islemBoyutu * yuk.islemBoyutu, 256,0,false,true,4);
                    // The pair is tagged as the first and last of a synchronized sequence.
                    task1.type = ClTaskType.TASK_MESSAGE_GLOBAL_SYNCHRONIZATION_FIRST;

                    // The flags change only after task1 is built, so task2 is built with one
                    // element per work-item (the n*n result block), write on and reads off.
                    gpuData[indis].numberOfElementsPerWorkItem = 1;
                    gpuData[indis].read = false;
                    gpuData[indis].partialRead = false;
                    gpuData[indis].write = true;
                    gpuParametre[indis].read = false;
                    gpuParametre[indis].write = false;

                    ClTask task2;
                    // Id indis+1000 keeps it apart from task1's id indis, since slots run from 0
                    // to 23.
                    task2 = gpuData[indis].nextParam(gpuParametre[indis]).task(indis+1000, "matrisCarpAB", yuk.islemBoyutu * yuk.islemBoyutu, 256,0,false,true,4);
                    task2.type = ClTaskType.TASK_MESSAGE_GLOBAL_SYNCHRONIZATION_LAST;

                    // Only task2 carries a callback, so each matrix job is counted once.
                    task2.setCallBack((MethodInvoker)(() =>
                    {
                        lock (kilit)
                        {
                            if (this.tamamlananIsler.ContainsKey(this.istemciAdi[indis]))
                                this.tamamlananIsler[this.istemciAdi[indis]]++;
                            else
                                this.tamamlananIsler.Add(this.istemciAdi[indis], 1);

                            String[] isimler = this.tamamlananIsler.Keys.ToArray();
                            // Example for n=768: bytes 768*768*16 = 9,437,184; flops 2*768^3 =
                            // 905,969,664.
                            this.toplamBayt += (double)yuk.islemBoyutu * yuk.islemBoyutu * 4 * 4; // (a,b,c) hesap
                            this.toplamFlop += (double)yuk.islemBoyutu * yuk.islemBoyutu * yuk.islemBoyutu * 2; // n^3, eleman basina 2 flop
                            var sb = new StringBuilder();
                            for (int k = 0; k < isimler.Length; k++)
                                sb.AppendLine(isimler[k] + " x" + this.tamamlananIsler[isimler[k]]);
                            (this.form as Form1).durum = sb.ToString() + Environment.NewLine + "Ortalama Performans:" + Environment.NewLine + string.Format("{0:00000.0}", this.toplamFlop / 1000000000.0 / ((zaman) / 1000.0)) + " Gflop/s" + Environment.NewLine + string.Format("{0:00000.0}", this.toplamBayt / 1048576.0 / ((zaman) / 1000.0)) + " MB/s";

                            this.form.Invalidate();
                        }

                    }));

                    // Fed in this order so the pool holds the transpose ahead of the multiply.
                    hesapHavuzu.feed(task1);
                    hesapHavuzu.feed(task2);
                    
                }
                // One task runs resimHarmanla, resimCevir and resimBulaniklastir over n*n
                // work-items, n from 256 to 1792.
                if (yuk.islemTuru == IslemTuru.ResimIsleme)
                {
                    int indis = siradakiDiziIndisi();

                    gpuParametre[indis][0] = yuk.islemBoyutu;
                    this.istemciAdi[indis] = istemci.adi + ":  resim işleme (işlem boyutu=256x256 - 1792x1792)";

                    gpuData[indis].numberOfElementsPerWorkItem = 3;
                    gpuData[indis].read = true;
                    gpuData[indis].partialRead = true;
                    gpuData[indis].write = true;
                    gpuParametre[indis].read = true;
                    gpuParametre[indis].write = false;

                    ClTask task1;
                    task1 = gpuData[indis].nextParam(gpuParametre[indis]).task(indis, "resimHarmanla resimCevir resimBulaniklastir", yuk.islemBoyutu * yuk.islemBoyutu,256,0,false,true,4);
                    task1.type = ClTaskType.TASK_COMPLETE;


                    task1.setCallBack((MethodInvoker)(() =>
                    {
                        lock (kilit)
                        {
                            if (this.tamamlananIsler.ContainsKey(this.istemciAdi[indis]))
                                this.tamamlananIsler[this.istemciAdi[indis]]++;
                            else
                                this.tamamlananIsler.Add(this.istemciAdi[indis], 1);

                            String[] isimler = this.tamamlananIsler.Keys.ToArray();
                            // Example for n=256: bytes 256*256*24 = 1,572,864; flops 256*256*800 =
                            // 52,428,800.
                            this.toplamBayt += (double)yuk.islemBoyutu * yuk.islemBoyutu * 6 * 4; // harmanla + cevir + filtrele
                            this.toplamFlop += (double)yuk.islemBoyutu * yuk.islemBoyutu * 800; // n^2, 800 flop (yapay tahmin)
                            var sb = new StringBuilder();
                            for (int k = 0; k < isimler.Length; k++)
                                sb.AppendLine(isimler[k] + " x" + this.tamamlananIsler[isimler[k]]);
                            (this.form as Form1).durum = sb.ToString() + Environment.NewLine + "Ortalama Performans:" + Environment.NewLine + string.Format("{0:00000.0}",this.toplamFlop / 1000000000.0 / ((zaman)/1000.0)) + " Gflop/s" + Environment.NewLine + string.Format("{0:00000.0}", this.toplamBayt / 1048576.0 / ((zaman) / 1000.0)) + " MB/s";

                            this.form.Invalidate();
                        }

                    }));

                    hesapHavuzu.feed(task1);
   
                }

                // Counts jobs of every type; the 24th since the last flush calls hesapla, which
                // blocks this call, and so the form's loop, until finish returns.
                yuklemeSayac++;
                if (yuklemeSayac%24==0)
                {
                    this.hesapla();

                    yuklemeSayac = 0;
                }
            }
        }

        private System.Diagnostics.Stopwatch swYukleme { get; set; }

        /// <summary>
        /// Runs the current batch: the task pool is reset and enqueued on the device pool, and
        /// finish returns a millisecond count added to toplamMs. A new empty pool then takes the
        /// next batch, so later tasks are not mixed with finished ones.
        /// </summary>
        public void hesapla()
        {
            if(swYukleme==null)
            {
                swYukleme = new System.Diagnostics.Stopwatch();
            }
            
            swYukleme.Reset();
            swYukleme.Start();
            hesapHavuzu.reset();
            aygitHavuzu.enqueueTaskPool(hesapHavuzu);
            int ms = aygitHavuzu.finish();
            System.Threading.Interlocked.Add(ref this.toplamMs, ms);
            swYukleme.Stop();

            hesapHavuzu = new ClTaskPool();
        }

        /// <summary>
        /// Frees the device pool; called once, after the run's last batch.
        /// </summary>
        public void temizle()
        {
            aygitHavuzu.dispose();
        }
    }
}
