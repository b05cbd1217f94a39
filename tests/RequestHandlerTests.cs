using System.Collections.Concurrent;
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

            Assert.False(RequestHandler.IsRequest(new byte[] { 1, 2, 3 }, 3, out req));
            Assert.False(RequestHandler.IsRequest(RequestHandler.Serialize("text"), out req));
        }
    }
}
