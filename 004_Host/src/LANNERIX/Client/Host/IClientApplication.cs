using System.ServiceProcess;

namespace LANNERIX.Client.Host
{
    /// <summary>
    /// The interface for a Client Application.
    /// </summary>
    public interface IClientApplication
    {
        /// <summary>
        /// Starts the Client Application.
        /// </summary>
        /// <param name="cah">The host for the Client Application.</param>
        void Start(IClientApplicationHost cah);

        /// <summary>
        /// Stops the Client Application.
        /// </summary>
        void Stop();
    }
}
