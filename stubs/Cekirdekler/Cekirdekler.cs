// Stand-in for the Cekirdekler library: a small replacement written from Motor's calls, holding only what Motor uses.
// It runs Motor's kernels on OpenCL through the ICD loader; these machines have no GPU, so gpus() hands back
// every device the OpenCL platforms list, here PoCL's CPU device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Cekirdekler.ClArrays;
using Cekirdekler.Hardware;
using Cekirdekler.Pipeline.Pool;

namespace Cekirdekler
{
    static class OpenCL
    {
        private const String kutuphane = "OpenCL";

        [DllImport(kutuphane)] public static extern int clGetPlatformIDs(uint sayi, IntPtr[] platformlar, out uint bulunan);
        [DllImport(kutuphane)] public static extern int clGetDeviceIDs(IntPtr platform, ulong tur, uint sayi, IntPtr[] aygitlar, out uint bulunan);
        [DllImport(kutuphane)] public static extern IntPtr clCreateContext(IntPtr ozellikler, uint sayi, IntPtr[] aygitlar, IntPtr bildirim, IntPtr kullanici, out int hata);
        [DllImport(kutuphane)] public static extern IntPtr clCreateCommandQueue(IntPtr baglam, IntPtr aygit, ulong ozellikler, out int hata);
        [DllImport(kutuphane)] public static extern IntPtr clCreateProgramWithSource(IntPtr baglam, uint sayi, String[] kaynaklar, IntPtr uzunluklar, out int hata);
        [DllImport(kutuphane)] public static extern int clBuildProgram(IntPtr program, uint sayi, IntPtr[] aygitlar, String secenekler, IntPtr bildirim, IntPtr kullanici);
        [DllImport(kutuphane)] public static extern IntPtr clCreateKernel(IntPtr program, String isim, out int hata);
        [DllImport(kutuphane)] public static extern IntPtr clCreateBuffer(IntPtr baglam, ulong bayraklar, UIntPtr boyut, IntPtr konak, out int hata);
        [DllImport(kutuphane)] public static extern int clSetKernelArg(IntPtr kernel, uint sira, UIntPtr boyut, ref IntPtr deger);
        [DllImport(kutuphane)] public static extern int clEnqueueWriteBuffer(IntPtr kuyruk, IntPtr tampon, uint bekle, UIntPtr baslangic, UIntPtr boyut, IntPtr konak, uint olaySayisi, IntPtr olaylar, IntPtr olay);
        [DllImport(kutuphane)] public static extern int clEnqueueReadBuffer(IntPtr kuyruk, IntPtr tampon, uint bekle, UIntPtr baslangic, UIntPtr boyut, IntPtr konak, uint olaySayisi, IntPtr olaylar, IntPtr olay);
        [DllImport(kutuphane)] public static extern int clEnqueueNDRangeKernel(IntPtr kuyruk, IntPtr kernel, uint boyutSayisi, UIntPtr[] baslangic, UIntPtr[] global, UIntPtr[] yerel, uint olaySayisi, IntPtr olaylar, IntPtr olay);
        [DllImport(kutuphane)] public static extern int clFinish(IntPtr kuyruk);
        [DllImport(kutuphane)] public static extern int clReleaseMemObject(IntPtr nesne);
        [DllImport(kutuphane)] public static extern int clReleaseKernel(IntPtr nesne);
        [DllImport(kutuphane)] public static extern int clReleaseProgram(IntPtr nesne);
        [DllImport(kutuphane)] public static extern int clReleaseCommandQueue(IntPtr nesne);
        [DllImport(kutuphane)] public static extern int clReleaseContext(IntPtr nesne);

        public static void denetle(int hata, String cagri)
        {
            if (hata != 0)
                throw new InvalidOperationException(cagri + ": OpenCL hatası " + hata);
        }
    }

    // one device: its context, queue, built program, kernels and a buffer for each array it has seen
    class Aygit
    {
        private IntPtr baglam, kuyruk, program;
        private Dictionary<String, IntPtr> kerneller = new Dictionary<String, IntPtr>();
        private Dictionary<Array, IntPtr> tamponlar = new Dictionary<Array, IntPtr>();

        public Aygit(IntPtr aygit, String kaynak)
        {
            int hata;
            baglam = OpenCL.clCreateContext(IntPtr.Zero, 1, new IntPtr[] { aygit }, IntPtr.Zero, IntPtr.Zero, out hata);
            OpenCL.denetle(hata, "clCreateContext");
            kuyruk = OpenCL.clCreateCommandQueue(baglam, aygit, 0, out hata);
            OpenCL.denetle(hata, "clCreateCommandQueue");
            program = OpenCL.clCreateProgramWithSource(baglam, 1, new String[] { kaynak }, IntPtr.Zero, out hata);
            OpenCL.denetle(hata, "clCreateProgramWithSource");
            OpenCL.denetle(OpenCL.clBuildProgram(program, 0, null, "", IntPtr.Zero, IntPtr.Zero), "clBuildProgram");
        }

        private IntPtr kernel(String isim)
        {
            if (!kerneller.ContainsKey(isim))
            {
                int hata;
                kerneller[isim] = OpenCL.clCreateKernel(program, isim, out hata);
                OpenCL.denetle(hata, "clCreateKernel " + isim);
            }
            return kerneller[isim];
        }

        private IntPtr tampon(ClArgument arguman)
        {
            if (!tamponlar.ContainsKey(arguman.dizi))
            {
                int hata;
                tamponlar[arguman.dizi] = OpenCL.clCreateBuffer(baglam, 1 /* CL_MEM_READ_WRITE */, (UIntPtr)(ulong)(arguman.dizi.Length * arguman.elemanBoyutu), IntPtr.Zero, out hata);
                OpenCL.denetle(hata, "clCreateBuffer");
            }
            return tamponlar[arguman.dizi];
        }

        // reads the arrays in, runs the kernels in order, writes the arrays back, then calls the task's callback
        public void calistir(ClTask gorev)
        {
            foreach (ClArgument arguman in gorev.argumanlar)
            {
                if (arguman.read)
                    aktar(arguman, true, arguman.partialRead ? (long)gorev.globalRange * arguman.elemanSayisi : arguman.dizi.Length);
            }
            foreach (String isim in gorev.kernelIsimleri)
            {
                IntPtr k = kernel(isim);
                for (int i = 0; i < gorev.argumanlar.Length; i++)
                {
                    IntPtr t = tampon(gorev.argumanlar[i]);
                    OpenCL.denetle(OpenCL.clSetKernelArg(k, (uint)i, (UIntPtr)(ulong)IntPtr.Size, ref t), "clSetKernelArg");
                }
                OpenCL.denetle(OpenCL.clEnqueueNDRangeKernel(kuyruk, k, 1, null, new UIntPtr[] { (UIntPtr)(ulong)gorev.globalRange }, new UIntPtr[] { (UIntPtr)(ulong)gorev.localRange }, 0, IntPtr.Zero, IntPtr.Zero), "clEnqueueNDRangeKernel " + isim);
            }
            foreach (ClArgument arguman in gorev.argumanlar)
            {
                if (arguman.write)
                    aktar(arguman, false, (long)gorev.globalRange * arguman.elemanSayisi);
            }
            OpenCL.denetle(OpenCL.clFinish(kuyruk), "clFinish");
            gorev.tamamlandi();
        }

        private void aktar(ClArgument arguman, bool aygita, long elemanlar)
        {
            GCHandle sabit = GCHandle.Alloc(arguman.dizi, GCHandleType.Pinned);
            try
            {
                IntPtr konak = sabit.AddrOfPinnedObject();
                UIntPtr boyut = (UIntPtr)(ulong)(elemanlar * arguman.elemanBoyutu);
                int hata = aygita
                    ? OpenCL.clEnqueueWriteBuffer(kuyruk, tampon(arguman), 1, UIntPtr.Zero, boyut, konak, 0, IntPtr.Zero, IntPtr.Zero)
                    : OpenCL.clEnqueueReadBuffer(kuyruk, tampon(arguman), 1, UIntPtr.Zero, boyut, konak, 0, IntPtr.Zero, IntPtr.Zero);
                OpenCL.denetle(hata, aygita ? "clEnqueueWriteBuffer" : "clEnqueueReadBuffer");
            }
            finally
            {
                sabit.Free();
            }
        }

        public void birak()
        {
            foreach (IntPtr t in tamponlar.Values) OpenCL.clReleaseMemObject(t);
            foreach (IntPtr k in kerneller.Values) OpenCL.clReleaseKernel(k);
            tamponlar.Clear();
            kerneller.Clear();
            OpenCL.clReleaseProgram(program);
            OpenCL.clReleaseCommandQueue(kuyruk);
            OpenCL.clReleaseContext(baglam);
        }
    }
}

namespace Cekirdekler.Hardware
{
    public class ClPlatforms
    {
        private IntPtr[] platformlar;

        public static ClPlatforms all()
        {
            uint sayi;
            OpenCL.denetle(OpenCL.clGetPlatformIDs(0, null, out sayi), "clGetPlatformIDs");
            ClPlatforms p = new ClPlatforms();
            p.platformlar = new IntPtr[sayi];
            OpenCL.denetle(OpenCL.clGetPlatformIDs(sayi, p.platformlar, out sayi), "clGetPlatformIDs");
            return p;
        }

        // the flag is not used by this stand-in; every device of every platform is handed back
        public ClDevices gpus(bool kullanilmiyor)
        {
            List<IntPtr> aygitlar = new List<IntPtr>();
            foreach (IntPtr platform in platformlar)
            {
                uint sayi;
                if (OpenCL.clGetDeviceIDs(platform, 0xFFFFFFFF /* CL_DEVICE_TYPE_ALL */, 0, null, out sayi) != 0)
                    continue; // this platform has no device
                IntPtr[] bulunan = new IntPtr[sayi];
                OpenCL.denetle(OpenCL.clGetDeviceIDs(platform, 0xFFFFFFFF, sayi, bulunan, out sayi), "clGetDeviceIDs");
                aygitlar.AddRange(bulunan);
            }
            return new ClDevices(aygitlar.ToArray());
        }
    }

    public class ClDevices
    {
        internal IntPtr[] kimlikler;

        internal ClDevices(IntPtr[] kimliklerParametre)
        {
            kimlikler = kimliklerParametre;
        }

        public int Length { get { return kimlikler.Length; } }

        public ClDevices this[int i] { get { return new ClDevices(new IntPtr[] { kimlikler[i] }); } }
    }
}

namespace Cekirdekler.ClArrays
{
    // an array as a task saw it when the task was made
    class ClArgument
    {
        public Array dizi;
        public int elemanBoyutu, elemanSayisi;
        public bool read, partialRead, write;
    }

    interface IClArray
    {
        ClArgument arguman();
    }

    public class ClArray<T> : IClArray where T : struct
    {
        private T[] dizi;

        // a managed array: the alignment is not needed here
        public ClArray(int uzunluk, int hizalama)
        {
            dizi = new T[uzunluk];
            numberOfElementsPerWorkItem = 1;
        }

        public T this[int i] { get { return dizi[i]; } set { dizi[i] = value; } }

        public bool read { get; set; }
        public bool write { get; set; }
        public bool partialRead { get; set; }
        public int numberOfElementsPerWorkItem { get; set; }
        // hints for the real library's buffers; this stand-in copies either way
        public bool zeroCopy { get; set; }
        public bool readOnly { get; set; }

        public ClParameterGroup nextParam<U>(ClArray<U> sonraki) where U : struct
        {
            return new ClParameterGroup(new IClArray[] { this, sonraki });
        }

        ClArgument IClArray.arguman()
        {
            return new ClArgument { dizi = dizi, elemanBoyutu = Marshal.SizeOf(typeof(T)), elemanSayisi = numberOfElementsPerWorkItem, read = read, partialRead = partialRead, write = write };
        }
    }

    public class ClParameterGroup
    {
        private IClArray[] diziler;

        internal ClParameterGroup(IClArray[] dizilerParametre)
        {
            diziler = dizilerParametre;
        }

        // Motor starts every range at 0 and asks for no pipeline: globalOffset and the pipeline arguments are not used here
        public ClTask task(int computeId, String kernelIsimleri, int globalRange, int localRange, int globalOffset, bool pipeline, bool pipelineType, int pipelineBlobs)
        {
            ClTask gorev = new ClTask();
            gorev.argumanlar = diziler.Select(d => d.arguman()).ToArray();
            gorev.kernelIsimleri = kernelIsimleri.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            gorev.globalRange = globalRange;
            gorev.localRange = localRange;
            return gorev;
        }
    }
}

namespace Cekirdekler.Pipeline.Pool
{
    public enum ClTaskType
    {
        TASK_COMPLETE, TASK_MESSAGE_GLOBAL_SYNCHRONIZATION_FIRST, TASK_MESSAGE_GLOBAL_SYNCHRONIZATION_LAST
    }

    public enum ClDevicePoolType
    {
        DEVICE_COMPUTE_AT_WILL
    }

    public class ClTask
    {
        internal ClArgument[] argumanlar;
        internal String[] kernelIsimleri;
        internal int globalRange, localRange;
        private Delegate geriCagri;

        public ClTaskType type { get; set; }

        public void setCallBack(Delegate geriCagriParametre)
        {
            geriCagri = geriCagriParametre;
        }

        internal void tamamlandi()
        {
            if (geriCagri != null)
                geriCagri.DynamicInvoke();
        }
    }

    public class ClTaskPool
    {
        private List<ClTask> gorevler = new List<ClTask>();
        private int siradaki;

        public void feed(ClTask gorev)
        {
            lock (gorevler) gorevler.Add(gorev);
        }

        // rewinds the pool: its tasks are taken again from the first
        public void reset()
        {
            lock (gorevler) siradaki = 0;
        }

        internal ClTask al()
        {
            lock (gorevler) return siradaki < gorevler.Count ? gorevler[siradaki++] : null;
        }
    }

    public class ClDevicePool
    {
        private String kaynak;
        private List<Aygit> aygitlar = new List<Aygit>();
        private List<ClTaskPool> havuzlar = new List<ClTaskPool>();

        // DEVICE_COMPUTE_AT_WILL is the only kind; the last two arguments are not used by this stand-in
        public ClDevicePool(ClDevicePoolType tur, String kernelKaynagi, bool secenek, int sayi)
        {
            kaynak = kernelKaynagi;
        }

        public void addDevice(ClDevices aygit)
        {
            foreach (IntPtr kimlik in aygit.kimlikler)
                aygitlar.Add(new Aygit(kimlik, kaynak));
        }

        public void enqueueTaskPool(ClTaskPool havuz)
        {
            havuzlar.Add(havuz);
        }

        // runs every enqueued task and returns the milliseconds that took
        public int finish()
        {
            Stopwatch sw = Stopwatch.StartNew();
            foreach (ClTaskPool havuz in havuzlar)
            {
                ClTaskPool serbest = new ClTaskPool();
                ClTask gorev;
                while ((gorev = havuz.al()) != null)
                {
                    if (gorev.type != ClTaskType.TASK_MESSAGE_GLOBAL_SYNCHRONIZATION_FIRST)
                    {
                        serbest.feed(gorev);
                        continue;
                    }
                    // a synchronized group waits for the tasks before it, then runs in order on one device
                    istedigiGibi(serbest);
                    serbest = new ClTaskPool();
                    aygitlar[0].calistir(gorev);
                    while (gorev.type != ClTaskType.TASK_MESSAGE_GLOBAL_SYNCHRONIZATION_LAST && (gorev = havuz.al()) != null)
                        aygitlar[0].calistir(gorev);
                }
                istedigiGibi(serbest);
            }
            havuzlar.Clear();
            return (int)sw.ElapsedMilliseconds;
        }

        // DEVICE_COMPUTE_AT_WILL: each device takes the next task as soon as it is free
        private void istedigiGibi(ClTaskPool havuz)
        {
            Exception hata = null;
            List<Thread> isciler = aygitlar.Select(aygit => new Thread(() =>
            {
                try
                {
                    ClTask gorev;
                    while ((gorev = havuz.al()) != null)
                        aygit.calistir(gorev);
                }
                catch (Exception e)
                {
                    hata = e;
                }
            })).ToList();
            isciler.ForEach(t => t.Start());
            isciler.ForEach(t => t.Join());
            if (hata != null)
                throw hata;
        }

        public void dispose()
        {
            aygitlar.ForEach(a => a.birak());
            aygitlar.Clear();
        }
    }
}
