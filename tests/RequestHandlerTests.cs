using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Tools;
using Xunit;

namespace Tests
{
    // The rules of RequestHandler's conversations that the utility's requests and chat rest on.
    public class RequestHandlerTests
    {
        [Fact]
        public void RepliesUpdateTheirConversationUntilItIsComplete()
        {
            var asker = new RequestHandler();
            var answerer = new RequestHandler();
            var replies = new BlockingCollection<string>();
            byte[] query = asker.CreateConversation("question", "Chat Text", (reply, complete) => replies.Add(reply + "/" + complete));
            string err;

            RequestHandler.Request req;
            Assert.True(RequestHandler.IsRequest(query, query.Length, out req));
            Assert.Equal("Chat Text", req.tag);
            Assert.Equal("question", req.query);
            Assert.Equal(RequestHandler.Request.State.Query, req.GetState());

            byte[] comment = answerer.CreateReply(req, "thinking");
            Assert.True(asker.UpdateConversation(comment, comment.Length, out err));
            Assert.Equal("thinking/False", replies.Take());

            byte[] done = answerer.CreateReply(req, "answer", true);
            Assert.True(asker.UpdateConversation(done, out err));
            Assert.Equal("answer/True", replies.Take());
            Assert.False(asker.UpdateConversation(done, done.Length, out err));

            // Two replies in quick succession each reach the callback once, in order.
            query = asker.CreateConversation("again", "Chat Text", (reply, complete) => replies.Add(reply + "/" + complete));
            Assert.True(RequestHandler.IsRequest(query, query.Length, out req));
            comment = answerer.CreateReply(req, "first");
            done = answerer.CreateReply(req, "second", true);
            // Callbacks started here wait for the exclusive scheduler: both replies are in before either runs.
            Task.Factory.StartNew(() => { asker.UpdateConversation(comment, out err); asker.UpdateConversation(done, out err); },
                CancellationToken.None, TaskCreationOptions.None, new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler).Wait();
            Assert.Equal("first/False", replies.Take());
            Assert.Equal("second/True", replies.Take());

            Assert.False(RequestHandler.IsRequest(new byte[] { 1, 2, 3 }, 3, out req));
            Assert.False(RequestHandler.IsRequest(RequestHandler.Serialize("text"), out req));
            // Only the types that requests carry are deserialized.
            Assert.False(RequestHandler.IsRequest(RequestHandler.Serialize(new RequestHandler.Request(new Version(1, 0), "ver:")), out req));
        }
    }
}
