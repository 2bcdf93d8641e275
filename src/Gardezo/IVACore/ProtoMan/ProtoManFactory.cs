/*
 * Keeps a process-wide registry of stream factories keyed by their Name, and builds clients or
 * servers from a connection string. Each create call parses the string into ConnectionParameters,
 * picks the factory named by its "Stream" entry and asks it for a stream. It then attaches the
 * logger and passes the stream with the "Debug" setting to a new Client or Server. A factory must
 * be registered before a connection string naming it is used.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Gardezo.IVACore.ProtoMan
{
    public class ProtoManFactory
    {
        /// <summary>
        /// Static and shared by every caller; an entry stays until RemoveStreamFactory is called
        /// with its name.
        /// </summary>
        static Dictionary<String, Mirotix.Platform.ProtoMan.IStreamFactory> m_factories = new Dictionary<String, Mirotix.Platform.ProtoMan.IStreamFactory>();

        public static void AddStreamFactory(Mirotix.Platform.ProtoMan.IStreamFactory factory)
        {
            // Dictionary.Add throws ArgumentException if a factory with the same Name is already
            // registered, so replacing one needs a remove first.
            m_factories.Add(factory.Name, factory);
        }

        public static bool RemoveStreamFactory(String name)
        {
            return m_factories.Remove(name);
        }

        public static Mirotix.Platform.ProtoMan.IStreamFactory GetStreamFactory(String name)
        {
            Mirotix.Platform.ProtoMan.IStreamFactory factory;
            // An unknown name yields null here, whereas CreateStream throws for the same case.
            if (!m_factories.TryGetValue(name, out factory))
                return null;
            return factory;
        }

        /// <summary>
        /// Returns a fresh copy, so changing the list leaves the registry unchanged.
        /// </summary>
        public static List<Mirotix.Platform.ProtoMan.IStreamFactory> StreamFactories { get { return new List<Mirotix.Platform.ProtoMan.IStreamFactory>(m_factories.Values); } }

        private static Mirotix.Platform.ProtoMan.Stream CreateStream(Mirotix.Platform.ProtoMan.ConnectionParameters parameters)
        {
            String streamClass = parameters.GetString("Stream", false, null);
            Mirotix.Platform.ProtoMan.IStreamFactory streamFactory = null;
            // A "Stream" value with no registered factory is reported as InvalidArgument; a
            // factory that returns null is reported as OperationFailed.
            if (!m_factories.TryGetValue(streamClass, out streamFactory))
            {
                throw new ProtoManException(ProtoManException.ExceptionType.InvalidArgument);
            }
            Mirotix.Platform.ProtoMan.Stream stream = streamFactory.Create(parameters);
            if (stream == null)
            {
                throw new ProtoManException(ProtoManException.ExceptionType.OperationFailed);
            }
            return stream;
        }

        public static Client CreateClient(String connectionString, Mirotix.Platform.Logger logger = null)
        {
            Mirotix.Platform.ProtoMan.ConnectionParameters parameters = new Mirotix.Platform.ProtoMan.ConnectionParameters(connectionString);
            Mirotix.Platform.ProtoMan.Stream stream = CreateStream(parameters);
            if (stream != null)
            {
                stream.Logger = logger;
                return new Client(stream, parameters.GetBoolean("Debug", true, false), logger);
            }
            throw new ProtoManException(ProtoManException.ExceptionType.OperationFailed);
        }

        public static T CreateServer<T>(String connectionString, Mirotix.Platform.Logger logger = null) where T : Server, new()
        {
            Mirotix.Platform.ProtoMan.ConnectionParameters parameters = new Mirotix.Platform.ProtoMan.ConnectionParameters(connectionString);
            Mirotix.Platform.ProtoMan.Stream stream = CreateStream(parameters);
            if (stream != null)
            {
                stream.Logger = logger;
                // The new() constraint lets the concrete server be built here; Initialise then
                // supplies the stream, debug flag and logger before it is returned.
                T server = new T();
                server.Initialise(stream, parameters.GetBoolean("Debug", true, false), logger);
                return server;
            }
            throw new ProtoManException(ProtoManException.ExceptionType.OperationFailed);
        }
    }
}
