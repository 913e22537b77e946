// Stand-in for the unserved package FirebaseAdmin: apps and FCM messaging that record what would be sent and answer success, with no network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin
{
    public sealed class AppOptions
    {
        public GoogleCredential Credential { get; set; }
        public string ProjectId { get; set; }
    }

    public sealed class FirebaseApp
    {
        private const string DefaultName = "[DEFAULT]";
        private static readonly ConcurrentDictionary<string, FirebaseApp> Apps = new();
        private FirebaseApp(AppOptions options, string name) { Options = options; Name = name; }
        public string Name { get; }
        public AppOptions Options { get; }
        public static FirebaseApp DefaultInstance => GetInstance(DefaultName);
        public static FirebaseApp GetInstance(string name) => Apps.TryGetValue(name, out var app) ? app : null;
        public static FirebaseApp Create(AppOptions options) => Create(options, DefaultName);
        public static FirebaseApp Create(AppOptions options, string name)
        {
            var app = new FirebaseApp(options ?? new AppOptions(), name);
            if (!Apps.TryAdd(name, app)) throw new ArgumentException($"FirebaseApp named {name} already exists.");
            return app;
        }
    }

    public class FirebaseException : Exception
    {
        public FirebaseException(string message) : base(message) { }
    }
}

namespace FirebaseAdmin.Auth
{
    // Only named by a using line of the agent.
    public sealed class FirebaseAuth { private FirebaseAuth() { } }
}

namespace FirebaseAdmin.Messaging
{
    public enum MessagingErrorCode { ThirdPartyAuthError, Internal, InvalidArgument, QuotaExceeded, SenderIdMismatch, Unavailable, Unregistered }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Body { get; set; }
    }

    public sealed class WebpushNotification
    {
        public string Icon { get; set; }
        public IDictionary<string, object> CustomData { get; set; }
    }

    public sealed class WebpushConfig { public WebpushNotification Notification { get; set; } }

    public sealed class AndroidNotification
    {
        public string Icon { get; set; }
        public string Sound { get; set; }
    }

    public sealed class AndroidConfig { public AndroidNotification Notification { get; set; } }

    public sealed class Message
    {
        public string Token { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public Notification Notification { get; set; }
        public WebpushConfig Webpush { get; set; }
        public AndroidConfig Android { get; set; }
    }

    public sealed class FirebaseMessagingException : FirebaseException
    {
        public FirebaseMessagingException(MessagingErrorCode code, string message) : base(message) { MessagingErrorCode = code; }
        public MessagingErrorCode? MessagingErrorCode { get; }
    }

    public sealed class SendResponse
    {
        internal SendResponse(string id, FirebaseMessagingException ex) { MessageId = id; Exception = ex; }
        public string MessageId { get; }
        public FirebaseMessagingException Exception { get; }
        public bool IsSuccess => MessageId != null;
    }

    public sealed class BatchResponse
    {
        internal BatchResponse(IReadOnlyList<SendResponse> responses) { Responses = responses; }
        public IReadOnlyList<SendResponse> Responses { get; }
        public int SuccessCount => Responses.Count(r => r.IsSuccess);
        public int FailureCount => Responses.Count - SuccessCount;
    }

    public sealed class FirebaseMessaging
    {
        private static readonly ConcurrentDictionary<string, FirebaseMessaging> Instances = new();
        private static int _counter;
        /// <summary>Every message "sent" by any app, with the app name, in order.</summary>
        public static readonly ConcurrentQueue<(string App, Message Message)> Sent = new();
        private readonly FirebaseApp _app;
        private FirebaseMessaging(FirebaseApp app) { _app = app; }

        public static FirebaseMessaging DefaultInstance => FirebaseApp.DefaultInstance == null ? null : GetMessaging(FirebaseApp.DefaultInstance);
        public static FirebaseMessaging GetMessaging(FirebaseApp app)
            => Instances.GetOrAdd((app ?? throw new ArgumentNullException(nameof(app))).Name, _ => new FirebaseMessaging(app));

        public Task<string> SendAsync(Message message, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(message?.Token)) throw new ArgumentException("Message must have a token.");
            return Task.FromResult(Record(message));
        }

        public Task<BatchResponse> SendEachAsync(IEnumerable<Message> messages, CancellationToken cancellationToken = default)
            => Task.FromResult(new BatchResponse(messages.Select(m => string.IsNullOrEmpty(m.Token)
                ? new SendResponse(null, new FirebaseMessagingException(MessagingErrorCode.InvalidArgument, "Message has no token."))
                : new SendResponse(Record(m), null)).ToList()));

        private string Record(Message m)
        {
            Sent.Enqueue((_app.Name, m));
            Trace.TraceInformation($"FCM stand-in ({_app.Name}): to {m.Token}: {m.Notification?.Title}: {m.Notification?.Body}");
            return $"projects/{_app.Options.ProjectId ?? "stand-in"}/messages/{Interlocked.Increment(ref _counter)}";
        }
    }
}
