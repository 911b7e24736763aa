/*
 * Wraps the native Prolog interface library in one shared object, so every caller drives the same
 * Prolog engine through a single stored id. loadProlog must run first to obtain that id. A goal is
 * then opened with initGoal, stepped through with callGoal and closed with exitGoal, while
 * haltProlog stops the engine. Strings go to the library as UTF-16 bytes, and replies come back as
 * pointers read as null-terminated UTF-16 text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace executeLPA
{
    // Singleton wrapper around the Prolog interface dll

    public sealed class IntServer
    {
        /// <summary>
        /// Volatile so that the unlocked first check in Instance sees a fully built object written
        /// by another thread.
        /// </summary>
        static volatile IntServer instance;
        static object syncRoot = new Object();
        /// <summary>
        /// Engine id returned by LoadProlog and passed to every goal call; zero means no engine is
        /// loaded.
        /// </summary>
        uint id;

        IntServer()
        {
        }

        public static IntServer Instance
        {
            get
            {
                if (instance == null)
                {
                    // The second null check inside the lock stops two racing threads from each
                    // creating an instance.
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new IntServer();
                    }
                }

                return instance;
            }
        }

        public int loadProlog(string command = "", uint bufsize = 0)
        {
            // An engine that is already loaded is reused: repeat calls return the stored id
            // without loading again.
            if (id == 0)
            {
                int pid = NativeMethods.LoadProlog(
                    System.Text.Encoding.Unicode.GetBytes(command), 
                    bufsize, 1, 0);

                // Only a positive result is kept. Zero or a negative value is returned but leaves
                // id at zero, so the next call tries to load again.
                if (pid > 0) { id = (uint)pid; };

                return pid;
            }
            else
            {
                return (int)id;
            }
        }

        public string initGoal(string Goal)
        {
            byte[] bytegoal = Encoding.Unicode.GetBytes(Goal);
            IntPtr response = NativeMethods.InitGoal(id, bytegoal);
            return Marshal.PtrToStringUni(response);
        }

        public string callGoal()
        {
            IntPtr response = NativeMethods.CallGoal(id);
            return Marshal.PtrToStringUni(response);
        }

        public string tellGoal(string tell)
        {
            IntPtr response = NativeMethods.TellGoal(id, Encoding.Unicode.GetBytes(tell));
            return Marshal.PtrToStringUni(response);
        }

        public uint exitGoal()
        {
            return NativeMethods.ExitGoal(id);
        }

        public uint haltProlog()
        {
            uint response = NativeMethods.HaltProlog(id);
            // Clearing id lets a later loadProlog start a fresh engine.
            id = 0;
            return response;
        }


        // syncrhonous calls to the dll

        class NativeMethods
        {
            const string DLL = "Int386w.dll";

            [DllImport(DLL, EntryPoint = "LoadProlog")]
            public static extern int LoadProlog(byte[] command, uint buf, uint unicode, uint tickle);

            [DllImport(DLL)]
            public static extern IntPtr CallGoal(uint id);

            [DllImport(DLL)]
            public static extern uint ExitGoal(uint id);

            [DllImport(DLL)]
            public static extern uint HaltProlog(uint id);

            [DllImport(DLL)]
            public static extern IntPtr InitGoal(uint id, byte[] Goal);

            [DllImport(DLL)]
            public static extern IntPtr TellGoal(uint id, byte[] Tell);
        }
    }
}
