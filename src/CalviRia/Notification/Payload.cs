/*
 * Turns the UTF-8 JSON body of a push notification into one of five concrete payload types, chosen
 * by its "type" string. CreatePayload first deserializes through PayloadConverter, which reads
 * "type" and builds the matching subclass through its [JsonConstructor]. It then switches on that
 * type again and builds the result with the subclass's event constructor. Each event constructor
 * calls its base event constructor, then deserializes the same bytes as its own type to copy the
 * fields it declares, so the body is parsed once in CreatePayload and again at every inheritance
 * level. Adding a payload type needs a case in both switches and an event constructor chain.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Windows.PushNotifications;

namespace CalviRia.Notification
{
    /// <summary>
    /// Root of the payload hierarchy; it holds only the "type" discriminator that both switches
    /// below dispatch on.
    /// </summary>
    public abstract class Payload
    {
        /// <summary>
        /// The class is abstract, so this is reached only through subclass [JsonConstructor]s.
        /// System.Text.Json binds each constructor parameter to the member with the same name, so
        /// "type" arrives here from the JSON "type" property.
        /// </summary>
        [JsonConstructor]
        protected Payload(string type)
        {
            this.type = type;
        }

        /// <summary>
        /// Deserializing as Payload goes through PayloadConverter, which builds the full concrete
        /// subclass, but only its type is kept here; derived constructors fill their own fields
        /// afterwards.
        /// </summary>
        protected Payload(PushNotificationReceivedEventArgs e)
        {
            var p = DeserializePayload<Payload>(e);
            type = p.type;
        }

        /// <summary>
        /// Every event constructor uses this. A JSON literal null makes Deserialize return null,
        /// which becomes a JsonException, while malformed JSON throws from Deserialize itself.
        /// </summary>
        protected static T DeserializePayload<T>(PushNotificationReceivedEventArgs e) where T : Payload
        {
            // JsonConverter<Payload> only claims the exact Payload type, so the converter runs
            // only when T is Payload. For any subclass T it is skipped and that subclass's
            // [JsonConstructor] is used directly, which also keeps the converter's own nested
            // Deserialize calls from recursing.
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(e.Payload), _options)
                ?? throw new JsonException("Failed to deserialize " + typeof(T).Name + ".");
        }

        /// <summary>
        /// Static, so the converter is registered once for all calls. JsonSerializerOptions becomes
        /// read-only after first use, and adding converters later would throw.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            Converters = { new PayloadConverter() }
        };

        /// <summary>
        /// Entry point for a received notification. Example: a body whose "type" is
        /// "spot-incoming-call-v2" goes through the converter to an IncomingSpotCallV2Payload. The
        /// switch then picks the same name, and new IncomingSpotCallV2Payload(e) reparses the body
        /// at the Payload, CallPayload and IncomingSpotCallV2Payload levels.
        /// </summary>
        public static Payload CreatePayload(PushNotificationReceivedEventArgs e)
        {
            var basePayload = JsonSerializer.Deserialize<Payload>(Encoding.UTF8.GetString(e.Payload), _options)
                ?? throw new JsonException("Failed to deserialize base payload.");

            // These names duplicate the converter's. A name present in only one of the two
            // switches fails with an unknown-type JsonException from the switch that lacks it.
            return basePayload.type switch
            {
                "incoming-call" => new SpaceIncomingCallPayload(e),
                "spot-incoming-call" => new SpotIncomingCallPayload(e),
                "spot-incoming-call-v2" => new IncomingSpotCallV2Payload(e),
                "space-issue-member-added" => new SpaceIssueMemberAddedPayload(e),
                "space-issue-comment-added" => new SpaceIssueCommentAddedPayload(e),
                _ => throw new JsonException("Unknown payload type: " + basePayload.type)
            };
        }

        /// <summary>
        /// This is a public readonly field rather than a property, so [JsonInclude] is needed for
        /// System.Text.Json to read and write it. "type" is the same key PayloadConverter reads
        /// with GetProperty.
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("type")]
        public readonly string type;
    }

    public class CallPayload : Payload
    {
        /// <summary>
        /// System.Text.Json pairs these parameters with fields by their C# names, not by the
        /// hyphenated JSON names. A JSON property absent from the body leaves its parameter null.
        /// </summary>
        [JsonConstructor]
        public CallPayload(
            string type,
            string tenantId,
            string notificationToken,
            string notificationTrackingId,
            string callerName
        ) : base(type)
        {
            this.tenantId = tenantId;
            this.notificationToken = notificationToken;
            this.notificationTrackingId = notificationTrackingId;
            this.callerName = callerName;
        }

        /// <summary>
        /// base(e) runs first and sets type; this constructor then reparses the body as CallPayload
        /// to fill the four call fields.
        /// </summary>
        public CallPayload(PushNotificationReceivedEventArgs e) : base(e)
        {
            var p = DeserializePayload<CallPayload>(e);
            tenantId = p.tenantId;
            notificationToken = p.notificationToken;
            notificationTrackingId = p.notificationTrackingId;
            callerName = p.callerName;
        }

        [JsonInclude]
        [JsonPropertyName("tenant-id")]
        public readonly string tenantId;

        [JsonInclude]
        [JsonPropertyName("notification-token")]
        public readonly string notificationToken;

        [JsonInclude]
        [JsonPropertyName("notification-tracking-id")]
        public readonly string notificationTrackingId;

        [JsonInclude]
        [JsonPropertyName("caller-name")]
        public readonly string callerName;
    }

    /// <summary>
    /// Built for type "incoming-call"; adds space-id and space-name to the shared call fields.
    /// </summary>
    public class SpaceIncomingCallPayload : CallPayload
    {
        [JsonConstructor]
        public SpaceIncomingCallPayload(
            string type,
            string spaceId,
            string spaceName,
            string tenantId,
            string notificationToken,
            string notificationTrackingId,
            string callerName
        ) : base(type, tenantId, notificationToken, notificationTrackingId, callerName)
        {
            this.spaceId = spaceId;
            this.spaceName = spaceName;
        }

        public SpaceIncomingCallPayload(PushNotificationReceivedEventArgs e)
            : base(e)
        {
            // This parse comes after those in the Payload and CallPayload constructors, and only
            // space-id and space-name are copied from it.
            var p = DeserializePayload<SpaceIncomingCallPayload>(e);
            spaceId = p.spaceId;
            spaceName = p.spaceName;
        }

        [JsonInclude]
        [JsonPropertyName("space-id")]
        public readonly string spaceId;

        [JsonInclude]
        [JsonPropertyName("space-name")]
        public readonly string spaceName;
    }

    /// <summary>
    /// Built for type "spot-incoming-call". It declares its own spaceId and spaceName, separate
    /// from those of SpaceIncomingCallPayload, plus spot-id.
    /// </summary>
    public class SpotIncomingCallPayload : CallPayload
    {
        [JsonConstructor]
        public SpotIncomingCallPayload(
            string type,
            string spaceId,
            string spaceName,
            string tenantId,
            string notificationToken,
            string notificationTrackingId,
            string callerName,
            string spotId
        ) : base(type, tenantId, notificationToken, notificationTrackingId, callerName)
        {
            this.spaceId = spaceId;
            this.spaceName = spaceName;
            this.spotId = spotId;
        }

        public SpotIncomingCallPayload(PushNotificationReceivedEventArgs e)
            : base(e)
        {
            var p = DeserializePayload<SpotIncomingCallPayload>(e);
            spaceId = p.spaceId;
            spaceName = p.spaceName;
            spotId = p.spotId;
        }

        [JsonInclude]
        [JsonPropertyName("space-id")]
        public readonly string spaceId;

        [JsonInclude]
        [JsonPropertyName("space-name")]
        public readonly string spaceName;

        [JsonInclude]
        [JsonPropertyName("spot-id")]
        public readonly string spotId;
    }

    /// <summary>
    /// Built for type "spot-incoming-call-v2"; it carries spot-id, spot-title and to, and no space
    /// fields.
    /// </summary>
    public class IncomingSpotCallV2Payload : CallPayload
    {
        [JsonConstructor]
        public IncomingSpotCallV2Payload(
            string type,
            string tenantId,
            string notificationToken,
            string notificationTrackingId,
            string callerName,
            string spotId,
            string spotTitle,
            string to
        ) : base(type, tenantId, notificationToken, notificationTrackingId, callerName)
        {
            this.spotId = spotId;
            this.spotTitle = spotTitle;
            this.to = to;
        }

        public IncomingSpotCallV2Payload(PushNotificationReceivedEventArgs e)
            : base(e)
        {
            var p = DeserializePayload<IncomingSpotCallV2Payload>(e);
            spotId = p.spotId;
            spotTitle = p.spotTitle;
            to = p.to;
        }

        [JsonInclude]
        [JsonPropertyName("spot-id")]
        public readonly string spotId;

        [JsonInclude]
        [JsonPropertyName("spot-title")]
        public readonly string spotTitle;

        [JsonInclude]
        [JsonPropertyName("to")]
        public readonly string to;
    }

    /// <summary>
    /// Shared base for the two issue notification types. It derives straight from Payload, so it
    /// has no call fields such as notification-token.
    /// </summary>
    public class IssuePayload : Payload
    {
        [JsonConstructor]
        public IssuePayload(
            string type,
            string tenantId,
            string tenantName,
            string spaceId,
            string spaceName,
            string issueId,
            string issueTitle,
            string createdBy
        ) : base(type)
        {
            this.tenantId = tenantId;
            this.tenantName = tenantName;
            this.spaceId = spaceId;
            this.spaceName = spaceName;
            this.issueId = issueId;
            this.issueTitle = issueTitle;
            this.createdBy = createdBy;
        }

        /// <summary>
        /// Reparses the body as IssuePayload. The type is not Payload itself, so the converter is
        /// bypassed and the seven issue fields come from this class's [JsonConstructor].
        /// </summary>
        public IssuePayload(PushNotificationReceivedEventArgs e) : base(e)
        {
            var p = DeserializePayload<IssuePayload>(e);
            tenantId = p.tenantId;
            tenantName = p.tenantName;
            spaceId = p.spaceId;
            spaceName = p.spaceName;
            issueId = p.issueId;
            issueTitle = p.issueTitle;
            createdBy = p.createdBy;
        }

        [JsonInclude]
        [JsonPropertyName("tenant-id")]
        public readonly string tenantId;

        [JsonInclude]
        [JsonPropertyName("tenant-name")]
        public readonly string tenantName;

        [JsonInclude]
        [JsonPropertyName("space-id")]
        public readonly string spaceId;

        [JsonInclude]
        [JsonPropertyName("space-name")]
        public readonly string spaceName;

        [JsonInclude]
        [JsonPropertyName("issue-id")]
        public readonly string issueId;

        [JsonInclude]
        [JsonPropertyName("issue-title")]
        public readonly string issueTitle;

        [JsonInclude]
        [JsonPropertyName("created-by")]
        public readonly string createdBy;
    }

    /// <summary>
    /// Built for type "space-issue-member-added". It adds no fields, so both constructors only
    /// forward to IssuePayload.
    /// </summary>
    public class SpaceIssueMemberAddedPayload : IssuePayload
    {
        [JsonConstructor]
        public SpaceIssueMemberAddedPayload(
            string type,
            string tenantId,
            string tenantName,
            string spaceId,
            string spaceName,
            string issueId,
            string issueTitle,
            string createdBy
        ) : base(type, tenantId, tenantName, spaceId, spaceName, issueId, issueTitle, createdBy)
        {
        }

        public SpaceIssueMemberAddedPayload(PushNotificationReceivedEventArgs e)
            : base(e)
        {
        }
    }

    /// <summary>
    /// Built for type "space-issue-comment-added"; the only issue type with a comment field.
    /// </summary>
    public class SpaceIssueCommentAddedPayload : IssuePayload
    {
        [JsonConstructor]
        public SpaceIssueCommentAddedPayload(
            string type,
            string tenantId,
            string tenantName,
            string spaceId,
            string spaceName,
            string issueId,
            string issueTitle,
            string issueComment,
            string createdBy
        ) : base(type, tenantId, tenantName, spaceId, spaceName, issueId, issueTitle, createdBy)
        {
            this.issueComment = issueComment;
        }

        public SpaceIssueCommentAddedPayload(PushNotificationReceivedEventArgs e)
            : base(e)
        {
            // Only issue-comment is copied from this parse; IssuePayload(e) already set the seven
            // inherited fields.
            var p = DeserializePayload<SpaceIssueCommentAddedPayload>(e);
            issueComment = p.issueComment;
        }

        [JsonInclude]
        [JsonPropertyName("issue-comment")]
        public readonly string issueComment;
    }

    /// <summary>
    /// Polymorphic reader for the abstract Payload: it reads the "type" value and hands the same
    /// JSON to the matching subclass deserializer.
    /// </summary>
    public class PayloadConverter : JsonConverter<Payload>
    {
        /// <summary>
        /// ParseValue buffers the whole value, so "type" can be read wherever it sits in the
        /// object. GetRawText then yields that element's JSON for the second pass with the same
        /// options.
        /// </summary>
        public override Payload Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using JsonDocument doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            // GetProperty throws InvalidOperationException if the root is not an object, and
            // KeyNotFoundException if "type" is missing. GetString throws for a non-string value.
            // A JSON null gives null and falls to the unknown-type case.
            var type = root.GetProperty("type").GetString();

            return type switch
            {
                "incoming-call" => JsonSerializer.Deserialize<SpaceIncomingCallPayload>(root.GetRawText(), options)
                    ?? throw new JsonException("Failed to deserialize SpaceIncomingCallPayload."),
                "spot-incoming-call" => JsonSerializer.Deserialize<SpotIncomingCallPayload>(root.GetRawText(), options)
                    ?? throw new JsonException("Failed to deserialize SpotIncomingCallPayload."),
                "spot-incoming-call-v2" => JsonSerializer.Deserialize<IncomingSpotCallV2Payload>(root.GetRawText(), options)
                    ?? throw new JsonException("Failed to deserialize IncomingSpotCallV2Payload."),
                "space-issue-member-added" => JsonSerializer.Deserialize<SpaceIssueMemberAddedPayload>(root.GetRawText(), options)
                    ?? throw new JsonException("Failed to deserialize SpaceIssueMemberAddedPayload."),
                "space-issue-comment-added" => JsonSerializer.Deserialize<SpaceIssueCommentAddedPayload>(root.GetRawText(), options)
                    ?? throw new JsonException("Failed to deserialize SpaceIssueCommentAddedPayload."),
                _ => throw new JsonException($"Unknown payload type: {type}")
            };
        }

        public override void Write(Utf8JsonWriter writer, Payload value, JsonSerializerOptions options)
        {
            // Serializes with the runtime type so subclass fields are written. That type is never
            // exactly Payload, so the call does not come back into Write.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
