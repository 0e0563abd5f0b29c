// Stand-in for the Windows Phone 7.1 runtime (Microsoft.Phone): a plain replacement with only the
// types and members that the built code calls, so that it runs off the phone.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// A page of the phone app.
    /// </summary>
    public class PhoneApplicationPage : FrameworkElement
    {
    }
}

namespace Microsoft.Phone.Shell
{
    /// <summary>
    /// The app's life-cycle service; State keeps values while the app is in the background.
    /// </summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            State = new Dictionary<string, object>();
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IDictionary<string, object> State { get; private set; }
    }
}

namespace Microsoft.Phone.Notification
{
    /// <summary>
    /// Carries a push channel's new URI.
    /// </summary>
    public class NotificationChannelUriEventArgs : EventArgs
    {
        public NotificationChannelUriEventArgs(Uri channelUri)
        {
            ChannelUri = channelUri;
        }

        public Uri ChannelUri { get; private set; }
    }

    /// <summary>
    /// The phone's push channel. Once opened it gets a new unique URI, raises ChannelUriUpdated and
    /// can be found by name until it is closed.
    /// </summary>
    public class HttpNotificationChannel
    {
        private static readonly Dictionary<string, HttpNotificationChannel> _openChannels = new Dictionary<string, HttpNotificationChannel>();

        private readonly string _channelName;

        public HttpNotificationChannel(string channelName)
        {
            _channelName = channelName;
        }

        public event EventHandler<NotificationChannelUriEventArgs> ChannelUriUpdated;

        public Uri ChannelUri { get; private set; }

        /// <summary>
        /// The open channel of that name, or null.
        /// </summary>
        public static HttpNotificationChannel Find(string channelName)
        {
            lock (_openChannels)
            {
                HttpNotificationChannel channel;
                return _openChannels.TryGetValue(channelName, out channel) ? channel : null;
            }
        }

        public void Open()
        {
            lock (_openChannels)
            {
                _openChannels[_channelName] = this;
            }
            ChannelUri = new Uri("urn:uuid:" + Guid.NewGuid().ToString());
            EventHandler<NotificationChannelUriEventArgs> handler = ChannelUriUpdated;
            if (handler != null)
            {
                handler(this, new NotificationChannelUriEventArgs(ChannelUri));
            }
        }

        public void Close()
        {
            lock (_openChannels)
            {
                _openChannels.Remove(_channelName);
            }
            ChannelUri = null;
        }

        /// <summary>
        /// Lets the channel's toast notifications show while the app is not running.
        /// </summary>
        public void BindToShellToast()
        {
        }

        /// <summary>
        /// Lets the channel's tile notifications update the app's live tile.
        /// </summary>
        public void BindToShellTile()
        {
        }
    }
}
