/*
 * Records which user owns each SignalR connection and lets any client broadcast text to all
 * connected clients. OnConnectedAsync hands the caller's user id and connection id to a connection
 * store, and OnDisconnectedAsync removes the entry using only the connection id.
 */
using Microsoft.AspNetCore.SignalR;
using AlraNix.Security;
using AlraNix.API.Domain.Storage;
using System.Threading.Tasks;

namespace AlraNix.API.Domain.Hubs
{
    public class AsteriskHub : Hub
    {
        /// <summary>
        /// SignalR creates a new hub object for each call, so nothing in this field survives
        /// between calls; connection data is held by whatever the static Instance property returns.
        /// </summary>
        private AsteriskConnectionStorage _connections = AsteriskConnectionStorage.Instance;

        /// <summary>
        /// Returns the caller's own user id; a caller whose identity is not IAlraNixIdentity
        /// gets an exception.
        /// </summary>
        public async Task<int> whoAmI()
        {
            return (this.Context.User.Identity as IAlraNixIdentity).Id;
        }

        public override Task OnConnectedAsync()
        {
            // This is the same cast as in whoAmI: if the identity is not IAlraNixIdentity, active
            // is null and the next line throws before the base call runs.
            var active = this.Context.User.Identity as IAlraNixIdentity;
            this._connections.AddConnection(active.Id, Context.ConnectionId);
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(System.Exception exception)
        {
            var active = this.Context.User.Identity;
            this._connections.RemoveConnection(Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }

        public void SendMessage(string message)
        {
            // Every connected client, including the sender, receives the text through the client
            // method named "notify".
            this.Clients.All.SendAsync("notify", message);
        }
    }
}
