// Stand-in for the unserved package PushSharp (and its APNs sender ApnsService): records what would be pushed to Apple devices and answers success, with no network.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using FirebaseAdmin.Messaging;
using PushSharp.Apple;

namespace PushSharp
{
    public class PushBroker
    {
        public ApnsService Apns { get; set; }
        public FirebaseMessaging FcmWeb { get; set; }
        public FirebaseMessaging FcmAndroid { get; set; }
    }
}

namespace PushSharp.Apple
{
    public enum ApnsResultStatus { Success, InvalidDeviceToken, InvalidAuthToken, ExpiredToken, Error }
}

public class ApnsService
{
    /// <summary>Every notification "sent", in order.</summary>
    public static readonly ConcurrentQueue<(string Token, string Message, int? TaskId)> Sent = new();

    public Task<ApnsResultStatus> SendNotificationAsync(string deviceToken, string message, int? taskId)
    {
        if (string.IsNullOrEmpty(deviceToken)) return Task.FromResult(ApnsResultStatus.InvalidDeviceToken);
        Sent.Enqueue((deviceToken, message, taskId));
        Trace.TraceInformation($"APNs stand-in: to {deviceToken}: {message} (task {taskId})");
        return Task.FromResult(ApnsResultStatus.Success);
    }
}
