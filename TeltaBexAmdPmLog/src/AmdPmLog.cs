/*
 * Reads one raw power-management log sample from an AMD GPU through the ADL2 driver library,
 * picking the adapter by its PnP device id. Read creates an ADL context lazily, and ADL's memory
 * requests go to a tracked allocator. Each Read finds the adapter in the adapter table, checks it
 * against the adapter bound by the last good read and confirms it is active. It then queries the
 * log buffer and scans the table again to confirm the identity did not change. Any exception, and
 * any read that is not a full success, goes through CloseContext, which destroys the context and
 * frees all tracked memory, so the next Read starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TeltaBex.Sensors
{
    public sealed class AmdPmLog : IDisposable
    {
        const string Driver = "atiadlxx.dll";
        /// <summary>
        /// Marshalled size of one AdapterInfo row; it is the stride through the adapter table and
        /// also the Size value stamped at the start of each row.
        /// </summary>
        static readonly int AdapterBytes = Marshal.SizeOf(typeof(AdapterInfo));
        /// <summary>
        /// 513 ints, that is 2052 bytes; this byte count is written into the first word before each
        /// query.
        /// </summary>
        const int BufferWords = 513;

        /// <summary>
        /// Callback through which ADL asks for memory; each request is served by AllocateMemory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr Allocate(int bytes);

        [DllImport(Driver, CallingConvention = CallingConvention.Cdecl)]
        static extern int ADL2_Main_Control_Create(Allocate alloc, int connected, out IntPtr ctx);

        [DllImport(Driver, CallingConvention = CallingConvention.Cdecl)]
        static extern int ADL2_Main_Control_Destroy(IntPtr ctx);

        [DllImport(Driver, CallingConvention = CallingConvention.Cdecl)]
        static extern int ADL2_Adapter_NumberOfAdapters_Get(IntPtr ctx, out int count);

        [DllImport(Driver, CallingConvention = CallingConvention.Cdecl)]
        static extern int ADL2_Adapter_AdapterInfo_Get(IntPtr ctx, IntPtr rows, int byteCount);

        [DllImport(Driver, CallingConvention = CallingConvention.Cdecl)]
        static extern int ADL2_Adapter_Active_Get(IntPtr ctx, int index, out int active);

        [DllImport(Driver, CallingConvention = CallingConvention.Cdecl)]
        static extern int ADL2_New_QueryPMLogData_Get(
            IntPtr ctx,
            int index,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = BufferWords)] int[] result);

        /// <summary>
        /// Sequential ANSI layout with each string inlined as a fixed 256-char array, so the row
        /// size and every field offset depend on this exact field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct AdapterInfo
        {
            public int Size;
            public int Index;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Udid;
            public int Bus;
            public int Device;
            public int Function;
            public int Vendor;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Display;
            public int Present;
            public int Exist;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DriverPath;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DriverPathExt;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Pnp;
            public int OsDisplayIndex;
        }

        /// <summary>
        /// Result of one Read; raw_base64 stays null unless the query returned 0 and the size word
        /// came back unchanged.
        /// </summary>
        public sealed class Sample
        {
            public string pnp_device_id { get; set; }
            public int adapter_index { get; set; }
            public int return_code { get; set; }
            public double qpc_s { get; set; }
            public string raw_base64 { get; set; }
        }

        readonly Allocate allocate;
        IntPtr context;
        /// <summary>
        /// Running total of live allocations for the current context; CloseContext resets it to 0.
        /// </summary>
        int allocatedBytes;
        bool disposed;
        readonly List<IntPtr> allocations = new List<IntPtr>();
        /// <summary>
        /// Adapter identity from the last read that passed all checks; it is null before that and
        /// after every CloseContext, so a new context accepts whichever adapter Find returns.
        /// </summary>
        AdapterInfo? bound;

        public AmdPmLog()
        {
            // Keep a managed reference for the whole ADL context lifetime.
            allocate = AllocateMemory;
        }

        IntPtr AllocateMemory(int bytes)
        {
            lock (allocations)
            {
                // Each request must be 1 to 16,000,000 bytes and the total may not pass
                // 32,000,000. The check is written as a subtraction so it cannot overflow: with
                // 20,000,000 already allocated, a 13,000,000 request fails because 20,000,000 >
                // 19,000,000. Returning IntPtr.Zero tells ADL the allocation failed.
                if (bytes <= 0 || bytes > 16000000 || allocatedBytes > 32000000 - bytes)
                {
                    return IntPtr.Zero;
                }
                try
                {
                    var pointer = Marshal.AllocHGlobal(bytes);
                    // Recorded so CloseContext can free it.
                    allocations.Add(pointer);
                    allocatedBytes += bytes;
                    return pointer;
                }
                catch (OutOfMemoryException)
                {
                    return IntPtr.Zero;
                }
            }
        }

        void CloseContext()
        {
            // Memory is freed only after the ADL context has been destroyed.
            try
            {
                // The return value of Destroy is ignored; the finally block runs either way.
                if (context != IntPtr.Zero) ADL2_Main_Control_Destroy(context);
            }
            finally
            {
                context = IntPtr.Zero;
                bound = null;
                lock (allocations)
                {
                    // Runs under the same lock as AllocateMemory so the list and the total stay
                    // consistent.
                    foreach (var pointer in allocations) Marshal.FreeHGlobal(pointer);
                    allocations.Clear();
                    allocatedBytes = 0;
                }
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing; Read after Dispose throws ObjectDisposedException.
            if (disposed) return;
            disposed = true;
            CloseContext();
        }

        /// <summary>
        /// Returns the one adapter whose Pnp matches, ignoring case. It throws if the count is
        /// outside 1..64, if the table query fails, if nothing matches, or if a match is not
        /// present or has a negative index, bus, device or function.
        /// </summary>
        AdapterInfo Find(string pnp)
        {
            if (ADL2_Adapter_NumberOfAdapters_Get(context, out var count) != 0
                || count < 1 || count > 64)
                throw new InvalidOperationException("Inventário de adaptadores ADL indisponível.");

            var total = checked(count * AdapterBytes);
            var rows = new byte[total];
            // Writes the row size into the first int (Size) of every row before the native call
            // fills the rows in.
            for (var offset = 0; offset < total; offset += AdapterBytes)
                Buffer.BlockCopy(BitConverter.GetBytes(AdapterBytes), 0, rows, offset, 4);

            // Pinned so the address stays fixed while native code writes into the array.
            var pin = GCHandle.Alloc(rows, GCHandleType.Pinned);
            AdapterInfo? match = null;
            try
            {
                var row = pin.AddrOfPinnedObject();
                if (ADL2_Adapter_AdapterInfo_Get(context, row, total) != 0)
                    throw new InvalidOperationException("Falha ao identificar a GPU no ADL.");
                for (var offset = 0; offset < total; offset += AdapterBytes)
                {
                    var item = (AdapterInfo)Marshal.PtrToStructure(
                        IntPtr.Add(row, offset), typeof(AdapterInfo));
                    if (!string.Equals(item.Pnp, pnp, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A second match throws even when the first one was valid, so a PnP id that
                    // appears twice is rejected.
                    if (match != null || item.Index < 0 || item.Present != 1
                        || item.Bus < 0 || item.Device < 0 || item.Function < 0)
                        throw new InvalidOperationException("Identidade PCI ausente ou ambígua.");
                    match = item;
                }
            }
            finally { pin.Free(); }

            if (match == null)
                throw new InvalidOperationException("O ADL não encontrou a instância PCI selecionada.");
            return match.Value;
        }

        /// <summary>
        /// Compares only index, PCI bus/device/function and Pnp; name and the other fields are
        /// ignored.
        /// </summary>
        static bool Same(AdapterInfo a, AdapterInfo b)
        {
            return a.Index == b.Index && a.Bus == b.Bus && a.Device == b.Device
                && a.Function == b.Function
                && string.Equals(a.Pnp, b.Pnp, StringComparison.OrdinalIgnoreCase);
        }

        public Sample Read(string pnp)
        {
            if (disposed) throw new ObjectDisposedException("AmdPmLog");
            try
            {
                // The context is created with the allocator delegate on the first Read and again
                // after any CloseContext.
                if (context == IntPtr.Zero
                    && (ADL2_Main_Control_Create(allocate, 1, out context) != 0
                        || context == IntPtr.Zero))
                    throw new InvalidOperationException("Não foi possível iniciar o contexto ADL.");

                // Revalidate identity every time.
                var current = Find(pnp);
                if (bound != null && !Same(bound.Value, current))
                    throw new InvalidOperationException("A GPU mudou desde a última coleta.");
                if (ADL2_Adapter_Active_Get(context, current.Index, out var active) != 0
                    || active != 1)
                    throw new InvalidOperationException("Adaptador AMD inativo.");

                // The first word of the result buffer carries the buffer size in bytes.
                var destination = new int[BufferWords];
                // 513 * 4 = 2052.
                destination[0] = Buffer.ByteLength(destination);
                // The timestamps bracket only the query call.
                var started = Stopwatch.GetTimestamp();
                var code = ADL2_New_QueryPMLogData_Get(context, current.Index, destination);
                var stopped = Stopwatch.GetTimestamp();
                // The adapter is looked up again after the query. A changed identity or a call
                // longer than 3 seconds throws, even if the query itself succeeded.
                if (!Same(current, Find(pnp))
                    || stopped - started > 3L * Stopwatch.Frequency)
                    throw new InvalidOperationException("A leitura PMLog expirou ou a identidade da GPU mudou.");
                // Bound once the checks pass, even when the return code is non-zero.
                bound = current;

                // qpc_s is the midpoint of the call in seconds: with started 1,000, stopped 1,200
                // and Frequency 10,000,000, it is (1,000 + 100) / 10,000,000 = 0.00011.
                var sample = new Sample
                {
                    pnp_device_id = current.Pnp,
                    adapter_index = current.Index,
                    return_code = code,
                    qpc_s = (started + (stopped - started) / 2.0) / Stopwatch.Frequency
                };
                // Success needs code 0 and the size word left at 2052. Otherwise the context is
                // closed and the sample still comes back with its return code but no data.
                if (code == 0 && destination[0] == Buffer.ByteLength(destination))
                {
                    var raw = new byte[destination[0]];
                    Buffer.BlockCopy(destination, 0, raw, 0, raw.Length);
                    sample.raw_base64 = Convert.ToBase64String(raw);
                }
                else CloseContext();
                return sample;
            }
            catch
            {
                // Any failure inside the try tears the context down before the exception is
                // rethrown.
                CloseContext();
                throw;
            }
        }
    }
}
