/*
 * Checks how PayloadConverter dispatches on the "type" field. Each known type must come back as
 * its own Payload class, with the hyphenated JSON names landing in the matching fields. An unknown
 * type must throw JsonException, and a missing type must throw KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Text.Json;
using CalviRia.Notification;
using Xunit;

namespace CalviRia.Tests
{
    public class PayloadTests
    {
        /// <summary>
        /// One options object carries the converter for every parse, so each test goes through the
        /// same dispatch.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Converters = { new PayloadConverter() }
        };

        private static Payload Parse(string json)
        {
            return JsonSerializer.Deserialize<Payload>(json, Options)!;
        }

        [Fact]
        public void EachTypeGivesItsClassWithItsFields()
        {
            // These two fragments hold the fields shared by call pushes and by issue pushes. Each
            // case below wraps one of them with its type and its extra fields.
            const string call = "\"tenant-id\":\"t1\",\"notification-token\":\"tok\",\"notification-tracking-id\":\"tr1\",\"caller-name\":\"佐藤\"";
            const string issue = "\"tenant-id\":\"t1\",\"tenant-name\":\"Acme\",\"space-id\":\"s1\",\"space-name\":\"Plant\",\"issue-id\":\"i1\",\"issue-title\":\"Leak\",\"created-by\":\"Kato\"";

            var space = Assert.IsType<SpaceIncomingCallPayload>(Parse("{\"type\":\"incoming-call\"," + call + ",\"space-id\":\"s1\",\"space-name\":\"Plant\"}"));
            Assert.Equal(("incoming-call", "t1", "tok", "tr1", "佐藤", "s1", "Plant"),
                (space.type, space.tenantId, space.notificationToken, space.notificationTrackingId, space.callerName, space.spaceId, space.spaceName));

            // Here "type" is the last property, not the first. The converter must therefore find
            // it wherever it sits in the object.
            var spot = Assert.IsType<SpotIncomingCallPayload>(Parse("{" + call + ",\"space-id\":\"s1\",\"space-name\":\"Plant\",\"spot-id\":\"p1\",\"type\":\"spot-incoming-call\"}"));
            Assert.Equal(("spot-incoming-call", "tr1", "s1", "Plant", "p1"), (spot.type, spot.notificationTrackingId, spot.spaceId, spot.spaceName, spot.spotId));

            // The v2 call has spot-title and to but no space fields. This shows that each class
            // reads only its own set.
            var v2 = Assert.IsType<IncomingSpotCallV2Payload>(Parse("{\"type\":\"spot-incoming-call-v2\"," + call + ",\"spot-id\":\"p1\",\"spot-title\":\"Line 3\",\"to\":\"u9\"}"));
            Assert.Equal(("tok", "p1", "Line 3", "u9"), (v2.notificationToken, v2.spotId, v2.spotTitle, v2.to));

            var added = Assert.IsType<SpaceIssueMemberAddedPayload>(Parse("{\"type\":\"space-issue-member-added\"," + issue + "}"));
            Assert.Equal(("t1", "Acme", "s1", "Plant", "i1", "Leak", "Kato"),
                (added.tenantId, added.tenantName, added.spaceId, added.spaceName, added.issueId, added.issueTitle, added.createdBy));

            // The comment payload is the member-added set plus issue-comment. This checks that the
            // extra field is read on top of the shared ones.
            var comment = Assert.IsType<SpaceIssueCommentAddedPayload>(Parse("{\"type\":\"space-issue-comment-added\"," + issue + ",\"issue-comment\":\"Fixed\"}"));
            Assert.Equal(("i1", "Kato", "Fixed"), (comment.issueId, comment.createdBy, comment.issueComment));
        }

        [Fact]
        public void UnknownOrMissingTypeThrows()
        {
            Assert.Throws<JsonException>(() => Parse("{\"type\":\"space-deleted\",\"space-id\":\"s1\"}"));
            // A missing type surfaces as KeyNotFoundException rather than JsonException. A caller
            // that wants to catch both failures needs to catch both exception types.
            Assert.Throws<KeyNotFoundException>(() => Parse("{\"space-id\":\"s1\"}"));
        }
    }
}
