/*
 * Tests the in-process message dispatcher and router, the HTTP sender's shutdown, wildcard queue
 * subscriptions and message signatures. In the first test the dispatcher's outgoing batches are
 * fed straight into the router, with no transport between them. The other tests call
 * router.Process directly, talk to a local HttpListener, or round-trip a signed message through
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Messaging.Queues;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.Messaging.Queues
{
	public class MessageQueueTests
	{
		[Fact]
		public void Posted_Messages_Reach_Each_Subscriber_Of_Their_Queue_In_Order()
		{
			using (var dispatcher = new MessageDispatcher())
			using (var router = new MessageRouter())
			using (dispatcher.Subscribe(System.Reactive.Observer.Create<IList<IOutgoingMessage>>(batch => { foreach (var msg in batch) router.Process(msg.Message); })))
			{
				var first = new List<object>();
				var second = new List<object>();
				var other = new List<object>();
				// 9 signals: 4 messages to each of the 2 jobs subscribers, plus 1 for the handler
				// failure on message 3.
				var done = new CountdownEvent(9);
				// Handlers lock their lists because they may run on other threads than the test.
				router.Subscribe("jobs", data => { lock (first) first.Add(data); done.Signal(); });
				router.Subscribe("jobs", (data, queue) => { lock (second) second.Add(queue + ":" + data); done.Signal(); });
				router.Subscribe("alerts", data => other.Add(data));
				var failures = new List<Exception>();
				// Set before the failing subscription so that the error of the * handler is
				// captured and counted.
				router.OnUnhandledError = (msg, e) => { lock (failures) failures.Add(e); done.Signal(); };
				// Subscribes to every queue and throws on data 3. The error reaches
				// OnUnhandledError while the jobs subscribers still get all four messages in
				// order.
				router.Subscribe("*", data => { if ((int) data == 3) throw new InvalidOperationException("handler failed"); });

				var queue = dispatcher.GetQueue("jobs");
				Assert.Same(queue, dispatcher.GetQueue("jobs"));
				for (int i = 1; i <= 4; i++) queue.Post(i);

				Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
				Assert.Equal(new object[] { 1, 2, 3, 4 }, first);
				Assert.Equal(new object[] { "jobs:1", "jobs:2", "jobs:3", "jobs:4" }, second);
				Assert.Empty(other);
				Assert.Equal("handler failed", Assert.Single(failures).Message);
				// Counts messages, not deliveries: 4, although three subscribers received them.
				Assert.Equal(4, router.TotalReceivedMessages);

				dispatcher.StopSending();
				// ThrowsAny also accepts derived types such as TaskCanceledException.
				Assert.ThrowsAny<OperationCanceledException>(() => queue.Post(5));
			}
		}

		[Fact]
		public void Disposing_A_Sender_Sends_The_Last_Batch_Of_A_Stopped_Dispatcher_Without_Waiting_Out_Its_Timeout()
		{
			// Binding port 0 gets a free port from the system, which is then released for
			// HttpListener.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			using (var http = new HttpListener())
			{
				http.Prefixes.Add("http://127.0.0.1:" + port + "/");
				http.Start();
				// Answers the first request after half a second.
				var server = Task.Run(() => { var ctx = http.GetContext(); Thread.Sleep(500); ctx.Response.Close(); });
				var dispatcher = new MessageDispatcher();
				var sender = new HttpMessageSender(dispatcher, new Uri("http://127.0.0.1:" + port + "/msgq/"), SslProtocols.Tls12);
				int sent = 0;
				sender.OnBatchSuccess = batch => Interlocked.Add(ref sent, batch.Count);
				sender.Start();
				dispatcher.GetQueue("jobs").Post(1);
				// The dispatcher is disposed before the sender, leaving one batch for the sender
				// to deliver while it shuts down.
				dispatcher.Dispose();

				var clock = Stopwatch.StartNew();
				sender.Dispose();
				// Dispose must return within 4 seconds, and the one message must be reported as
				// sent.
				Assert.True(clock.Elapsed < TimeSpan.FromSeconds(4), "Dispose waited out its timeout");
				Assert.Equal(1, sent);
			}
		}

		[Fact]
		public void A_Pattern_Ending_In_A_Star_Receives_The_Messages_Of_Every_Queue_Of_That_Prefix()
		{
			using (var router = new MessageRouter())
			{
				var received = new List<string>();
				var done = new CountdownEvent(2);
				// jobs.* matches jobs.printed and jobs.deleted but not alerts, so 2 signals are
				// awaited.
				router.Subscribe("jobs.*", (data, queue) => { lock (received) received.Add(queue + ":" + data); done.Signal(); });

				router.Process(new Message { Id = Guid.NewGuid(), QueueName = "jobs.printed", Data = 1 });
				router.Process(new Message { Id = Guid.NewGuid(), QueueName = "alerts", Data = 2 });
				router.Process(new Message { Id = Guid.NewGuid(), QueueName = "jobs.deleted", Data = 3 });

				Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
				Assert.Equal(new[] { "jobs.printed:1", "jobs.deleted:3" }, received);
			}
		}

		[Fact]
		public void A_Signed_Message_Passes_Its_Check_As_The_Receiver_Reads_It_And_Fails_Once_Its_Queue_Is_Changed()
		{
			using (var key = new RSACryptoServiceProvider(1024))
			{
				var message = new Message { Id = Guid.NewGuid(), QueueName = "jobs", Created = DateTime.UtcNow, Origin = "srv1", Data = 3 };
				message.Signature = new MessageSignatureGenerator(key).ComputeSignature(message);
				// written as the sender posts it, read as the receiver does
				string json = CrystalJson.Serialize(new List<IMessage> { message }, CrystalJsonSettings.JsonCompact.WithIso8601Dates());
				var verifier = new MessageSignatureVerifier(key);
				// The signature must still verify after the message, Created included, has been
				// written to JSON text and parsed back.
				verifier.VerifySignature(CrystalJson.ParseArray(json)[0].As<Message>());
				// Replacing the quoted value jobs changes only QueueName, so the SecurityException
				// shows that the queue name is covered by the signature.
				Assert.Throws<SecurityException>(() => verifier.VerifySignature(CrystalJson.ParseArray(json.Replace("\"jobs\"", "\"alerts\""))[0].As<Message>()));
			}
		}
	}
}
