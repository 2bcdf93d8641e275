/*
 * Creates SimulatedStreams, and on StartDiscovery reports each host with a waiting server as a
 * simulation device, such as Stream=simulated;Host=a for factory simulated and host a.
 */
namespace Mirotix.Platform.ProtoMan
{
    public class SimulatedStreamFactory : AbstractStreamFactory
    {
        public SimulatedStreamFactory(string name = "simulated") : base(name) { }

        public override void StartDiscovery()
        {
            foreach (string host in SimulatedStream.GetDiscoverableHosts())
            {
                string connectionString = string.Format("Stream={0};Host={1}", Name, host);
                FireDeviceDiscovered(host, ConnectionType.Simulation, connectionString);
            }
        }

        public override Stream Create(ConnectionParameters parameters)
        {
            return new SimulatedStream(parameters);
        }
    }
}
