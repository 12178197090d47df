// Stand-in for the request pipe of the vendor's Windows service "DTuneSrvc", used to exercise
// melbeRel.DTuneService brightness and display-mode-sync calls under Mono. Not part of the program.
using System;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace DTuneSrvcStub
{
    internal static class Program
    {
        const string PIPE_NAME = "LanraTia_REQ_GENERIC_Service";
        const uint DTSRVC_WMI_IS_BRIGHTNESS_SUPPORTED = 6;
        const uint DTSRVC_WMI_GET_BRIGHTNESS = 7;
        const uint DTSRVC_WMI_GET_BRIGHTNESS_LEVELS = 8;
        const uint DTSRVC_WMI_SET_BRIGHTNESS = 9;
        const uint DTSRVC_SYNC_DISPLAY_MODE = 11;
        const int MAX_LEVELS = 101;
        const int MAX_INSTANCES = 2;
        const string USER_KEY = @"SOFTWARE\Sample Vendor\DTune";

        // Header: int cbSize (0), uint SrvcType (4), uint result (8); MARSHAL_DWORD.value and
        // WMI_BRIGHTNESS_LEVELS.count both sit at 12, levels start at 16.
        const int OFS_TYPE = 4;
        const int OFS_RESULT = 8;
        const int OFS_VALUE = 12;
        const int OFS_LEVELS = 16;

        static int[] _levels = null;
        static int _current = 0;

        static int Main(string[] args)
        {
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    if (args[i] == "--levels")
                    {
                        _levels = args[i + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.Parse(s.Trim())).Take(MAX_LEVELS).ToArray();
                    }
                    else if (args[i] == "--current")
                    {
                        _current = int.Parse(args[i + 1]);
                    }
                    else
                    {
                        throw new ArgumentException("unknown option " + args[i]);
                    }
                }
                if (_levels != null && _levels.Length == 0)
                {
                    _levels = null;
                }
                if (_levels != null && Array.IndexOf(args, "--current") < 0)
                {
                    _current = _levels[0];
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("usage: DTuneSrvc.exe [--levels 0,10,...] [--current N]: " + e.Message);
                return 2;
            }

            Thread stdinWatch = new Thread(WatchStdin);
            stdinWatch.IsBackground = true;
            stdinWatch.Start();

            bool announced = false;
            NamedPipeServerStream pipe = null;
            while (true)
            {
                try
                {
                    if (pipe == null)
                    {
                        pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, MAX_INSTANCES);
                    }
                    if (!announced)
                    {
                        Console.WriteLine("listening");
                        announced = true;
                    }
                    pipe.WaitForConnection();
                    NamedPipeServerStream current = pipe;
                    pipe = null;
                    using (current)
                    {
                        // The next instance is opened before this one is disposed: under Mono all
                        // instances share one listening socket, and closing the last instance would
                        // drop clients already queued on it.
                        pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, MAX_INSTANCES);
                        Serve(current);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("pipe error: " + e.Message);
                    Thread.Sleep(100);
                }
            }
        }

        static void WatchStdin()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "exit")
                {
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("stdin error: " + e.Message);
            }
            Environment.Exit(0);
        }

        static void Serve(NamedPipeServerStream pipe)
        {
            byte[] buff = new byte[1024];
            int len = pipe.Read(buff, 0, buff.Length);
            if (len < OFS_VALUE)
            {
                Console.WriteLine("short request ({0} bytes) ignored", len);
                return;
            }

            uint type = BitConverter.ToUInt32(buff, OFS_TYPE);
            uint result = 0;
            try
            {
                result = Handle(type, buff, len);
            }
            catch (Exception e)
            {
                Console.WriteLine("request {0} failed: {1}", type, e.Message);
                result = 0;
            }
            Put(buff, OFS_RESULT, result);
            Console.WriteLine("request SrvcType={0} result={1}", type, result);

            // Under Mono the client may already have closed the pipe, so a failed reply is only logged.
            try
            {
                pipe.Write(buff, 0, len);
                pipe.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("reply not delivered: " + e.Message);
            }
        }

        static uint Handle(uint type, byte[] buff, int len)
        {
            bool supported = _levels != null;
            switch (type)
            {
                case DTSRVC_WMI_IS_BRIGHTNESS_SUPPORTED:
                    Put(buff, OFS_VALUE, supported ? 1u : 0u);
                    return 1;

                case DTSRVC_WMI_GET_BRIGHTNESS:
                    Put(buff, OFS_VALUE, supported ? (uint)_current : 0u);
                    return supported ? 1u : 0u;

                case DTSRVC_WMI_SET_BRIGHTNESS:
                    {
                        int value = (int)BitConverter.ToUInt32(buff, OFS_VALUE);
                        if (supported && Array.IndexOf(_levels, value) >= 0)
                        {
                            _current = value;
                            return 1;
                        }
                        return 0;
                    }

                case DTSRVC_WMI_GET_BRIGHTNESS_LEVELS:
                    {
                        int[] levels = _levels ?? new int[0];
                        int n = Math.Min(levels.Length, (len - OFS_LEVELS) / 4);
                        if (n < 0)
                        {
                            return 0;
                        }
                        Put(buff, OFS_VALUE, (uint)n);
                        for (int i = 0; i < n; i++)
                        {
                            Put(buff, OFS_LEVELS + 4 * i, (uint)levels[i]);
                        }
                        return 1;
                    }

                case DTSRVC_SYNC_DISPLAY_MODE:
                    {
                        uint value = BitConverter.ToUInt32(buff, OFS_VALUE);
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(USER_KEY))
                        {
                            key.SetValue("SyncDisplayMode", unchecked((int)value), RegistryValueKind.DWord);
                            key.Flush();
                        }
                        return 1;
                    }

                default:
                    return 0;
            }
        }

        static void Put(byte[] buff, int offset, uint value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, buff, offset, 4);
        }
    }
}
