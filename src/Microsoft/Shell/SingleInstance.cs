namespace Microsoft.Shell
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Keeps one instance of the application running per user. The first instance owns a named
    /// mutex and listens on a named pipe; a later instance sends its command line through the pipe
    /// to the first one and then ends.
    /// </summary>
    /// <typeparam name="TApplication">The application type, which receives the command lines of later instances.</typeparam>
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        /// <summary>
        /// How long a later instance waits for the first one to take its command line.
        /// </summary>
        private const int ConnectTimeout_ms = 10000;

        private static Mutex singleInstanceMutex;
        private static bool ownsMutex;
        private static string pipeName;
        private static CancellationTokenSource listening;

        /// <summary>
        /// Gets the command line of this instance, the program first.
        /// </summary>
        public static IList<string> CommandLineArgs { get; private set; }

        /// <summary>
        /// Checks whether this is the first instance of the application. A later instance hands its
        /// command line to the first one.
        /// </summary>
        /// <param name="uniqueName">The name that identifies the application.</param>
        /// <returns>True for the first instance; false when another instance already runs.</returns>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            CommandLineArgs = NativeMethods.CommandLineToArgvW(Environment.CommandLine);

            // One instance per user: the user name is part of both names.
            string applicationIdentifier = uniqueName + Environment.UserName;
            pipeName = applicationIdentifier + ".SingleInstance";

            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            ownsMutex = firstInstance;

            if (!firstInstance)
            {
                SignalFirstInstance(CommandLineArgs);
            }

            return firstInstance;
        }

        /// <summary>
        /// Starts taking the command lines of later instances, each handed to the application on
        /// its dispatcher. Only the first instance listens.
        /// </summary>
        public static void StartListening()
        {
            if (!ownsMutex || listening != null)
            {
                return;
            }

            listening = new CancellationTokenSource();
            Dispatcher dispatcher = Application.Current.Dispatcher;
            CancellationToken token = listening.Token;
            Task.Run(() => Listen(dispatcher, token));
        }

        /// <summary>
        /// Stops listening and releases the instance mutex.
        /// </summary>
        public static void Cleanup()
        {
            if (listening != null)
            {
                listening.Cancel();
                listening = null;
            }

            if (singleInstanceMutex != null)
            {
                // Released on the thread that took it, the one that started the application.
                if (ownsMutex)
                {
                    singleInstanceMutex.ReleaseMutex();
                    ownsMutex = false;
                }

                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static async Task Listen(Dispatcher dispatcher, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(token);

                        // One argument a line; a path holds no line break.
                        var args = new List<string>();
                        using (var reader = new StreamReader(server))
                        {
                            string line;
                            while ((line = await reader.ReadLineAsync()) != null)
                            {
                                args.Add(line);
                            }
                        }

                        await dispatcher.BeginInvoke(new Action(() =>
                            ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException e)
                {
                    // A broken connection loses that one command line; the next one is taken.
                    Console.WriteLine(e);
                }
            }
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeout_ms);
                    using (var writer = new StreamWriter(client))
                    {
                        // A file is handed on by its full path: the first instance runs in another folder.
                        foreach (string arg in args)
                        {
                            writer.WriteLine(File.Exists(arg) ? Path.GetFullPath(arg) : arg);
                        }
                    }
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                // The first instance did not answer in time: this command line is dropped.
                Console.WriteLine(e);
            }
        }
    }
}
