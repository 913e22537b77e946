/*
 * A SignalR hub that puts each connection into a group named by the "tokenreport" query-string
 * value it connected with, and takes it out again on disconnect. Server pushes go to such a group.
 * AddNotify sends a "shownotify" payload, and SendData calls any client method with an object.
 * Both send only when the target group equals the caller's own tokenreport value, so a caller can
 * reach only connections that share its token.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;

namespace AlraNix.Domain.Hubs
{
    public class PushNotifyHub : Hub
    {

        public override Task OnConnectedAsync()
        {
            var name = Context.User.Identity;
            // The group name comes straight from the client's tokenreport query parameter, so
            // every connection with the same value shares one group.
            AddConnection(Context.GetHttpContext().Request.Query["tokenreport"].ToString(), Context.ConnectionId);
            return base.OnConnectedAsync();
        }
        public override Task OnDisconnectedAsync(Exception exception)
        {
            var name = Context.User.Identity;
            // This reads the same query parameter as OnConnectedAsync, so the connection leaves
            // the group it joined.
            RemoveConnection(Context.GetHttpContext().Request.Query["tokenreport"].ToString(), Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }
        private void AddConnection(string id, string connectionId)
        {
            if (string.IsNullOrEmpty(connectionId)) return;

            Groups.AddToGroupAsync(Context.ConnectionId, id.ToString());
        }
        public void RemoveConnection(string id, string connectionId)
        {
            if (string.IsNullOrEmpty(connectionId)) return;

            Groups.RemoveFromGroupAsync(Context.ConnectionId, id.ToString());
        }

        public void SendMessage(string message)
        {

        }

        public void AddNotify(int identityId, string notifyText, string excludeUubId)
        {
            // The check compares the target with the caller's own token. For example, identityId
            // 42 passes only for a connection opened with tokenreport=42; otherwise nothing is
            // sent.
            if (identityId.ToString() != Context.GetHttpContext().Request.Query["tokenreport"].ToString()) return;
            Clients.Group(identityId.ToString()).SendAsync("shownotify", new 
            {
                notifyText = notifyText,
                excludeUubId = excludeUubId
            });
        }

        public void SendData(string method, string token, object obj)
        {
            // The same ownership check applies here: the caller can push only to its own token's
            // group.
            if (token != Context.GetHttpContext().Request.Query["tokenreport"].ToString()) return;
            Clients.Group(token).SendAsync(method, obj);
        }
    }
}
