using System;

namespace Utils.Remoting
{
    /// <summary>
    /// The service object shared over IPC: the client reads the service's ports through it.
    /// </summary>
    public class RemoteService : MarshalByRefObject
    {
        public event EventHandler<RemoteEventArgs> ServerEvent;

        public virtual bool IsReady
        {
            get { return false; }
        }

        public virtual int HttpPort
        {
            get { return 0; }
        }

        public virtual int HttpsPort
        {
            get { return 0; }
        }

        public void ServiceEvent(object sender, RemoteEventArgs e)
        {
            EventHandler<RemoteEventArgs> handler = ServerEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }

    [Serializable]
    public class RemoteEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Lives in the client and relays the service's events to the client's handlers.
    /// </summary>
    public class EventProxy : MarshalByRefObject
    {
        public event EventHandler<RemoteEventArgs> ServerEvent;

        public void ServiceEvent(object sender, RemoteEventArgs e)
        {
            EventHandler<RemoteEventArgs> handler = ServerEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
