/*
 * Runs the mediator demo end to end by redirecting Console.Out into a lock-guarded StringWriter
 * and asserting on the text that the mediator and colleague threads print. Each test instance
 * builds a fresh ConcreteMediator and an Executive and two concrete colleagues bound to it, and
 * Dispose restores the original writer. Start registers the chosen colleagues before starting the
 * mediator and then each colleague. Tests then post messages, and either poll the captured text
 * until a line appears or wait a bounded time for colleague threads to end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests swap Console.Out, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mediator.Tests
{
    public class MediatorTests : IDisposable
    {
        /// <summary>
        /// The line the Executive prints on receiving ConcreteColleague1's reply; swapping the name
        /// in it gives the same line for ConcreteColleague2.
        /// </summary>
        private const string C1Reply = "Executive received message:\n    target: Executive, source: ConcreteColleague1, content: ConcreteColleague1 replying";
        private readonly TextWriter original = Console.Out;
        private readonly Capture output = new Capture();
        private readonly ConcreteMediator m = new ConcreteMediator("ConcreteMediator");
        private readonly Executive exec;
        private readonly ConcreteColleague1 c1;
        private readonly ConcreteColleague2 c2;

        // Colleague threads write while a test reads, so both take the same lock.
        private class Capture : StringWriter
        {
            public override void Write(string value) { lock (this) base.Write(value); }
            public override string ToString() { lock (this) return base.ToString(); }
        }

        public MediatorTests()
        {
            exec = new Executive("Executive", m);
            c1 = new ConcreteColleague1("ConcreteColleague1", m);
            c2 = new ConcreteColleague2("ConcreteColleague2", m);
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(original);
        }

        // Registers the colleagues, then starts the mediator and them, in Main's order.
        private void Start(params Colleague[] colleagues)
        {
            foreach (Colleague colleague in colleagues)
                m.Register(colleague);
            m.Start();
            foreach (Colleague colleague in colleagues)
                colleague.Start();
        }

        /// <summary>
        /// Runs the blocking Wait on a pool thread so the test can stop waiting after the timeout;
        /// true means the colleague finished in time.
        /// </summary>
        private static bool Stops(Colleague colleague, int milliseconds = 5000)
        {
            return Task.Run(colleague.Wait).Wait(milliseconds);
        }

        private bool Shows(string text)
        {
            // Colleagues print on their own threads after PostMessage returns, so the captured
            // text is polled for up to five seconds instead of read once.
            return SpinWait.SpinUntil(() => output.ToString().Contains(text), 5000);
        }

        [Fact]
        public void DemoExchangesMessagesAndEveryoneQuits()
        {
            Start(c1, c2, exec);
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "Message #1 from " + exec.Name));
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "Message #2 from " + exec.Name));
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name, "Message #1 from " + exec.Name));
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name, "Message #2 from " + exec.Name));
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "quit"));
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name, "quit"));
            exec.PostMessage(Message.MakeMessage(exec.Name, exec.Name, "quit"));

            // Because && short-circuits, c1 and c2 are awaited only after exec has stopped.
            Assert.True(Stops(exec) && Stops(c1) && Stops(c2));
            string text = output.ToString();
            // Splitting on the reply gives one more piece than it has occurrences, so Length - 1
            // counts them; two messages sent to each colleague should give exactly two replies
            // each.
            Assert.Equal(2, text.Split(C1Reply).Length - 1);
            Assert.Equal(2, text.Split(C1Reply.Replace("ConcreteColleague1", "ConcreteColleague2")).Length - 1);
            Assert.Contains("ConcreteColleague1 quitting", text);
            Assert.Contains("ConcreteColleague2 quitting", text);
            Assert.Contains("Executive quitting", text);
        }

        [Fact]
        public void MediatorForwardsUnchangedAndReplyReturnsToSender()
        {
            Start(c1, exec);
            m.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "hello"));
            Assert.True(Shows(C1Reply));
            // The colleague's printout keeps the target, source and content as posted, which shows
            // the mediator passed the message on unchanged.
            Assert.Contains("ConcreteColleague1 received:\n    target: ConcreteColleague1, source: Executive, content: hello\n", output.ToString());
        }

        [Fact]
        public void MediatorAnswersMessagesAddressedToItself()
        {
            Start(exec);
            m.PostMessage(Message.MakeMessage(m.Name, exec.Name, "status?"));
            // A message whose target is the mediator's own name is answered by the mediator
            // itself, back to the source, here the Executive.
            Assert.True(Shows("target: Executive, source: ConcreteMediator, content: mediator replying"));
            // With only the Executive registered, the echoed quit is the one quit it needs.
            m.PostMessage(Message.MakeMessage(m.Name, exec.Name, "quit"));
            Assert.True(Stops(exec));
            Assert.Contains("target: Executive, source: ConcreteMediator, content: quit", output.ToString());
        }

        [Fact]
        public void ExecutiveStopsOnlyWhenQuitsEqualRegisteredColleagues()
        {
            Start(c1, c2, exec);
            // Three colleagues are registered here, so the two echoed quits from c1 and c2 are one
            // short of what the Executive needs.
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "quit"));
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name, "quit"));
            Assert.True(Stops(c1) && Stops(c2));
            Assert.True(Shows("target: Executive, source: ConcreteColleague1, content: quit"));
            Assert.True(Shows("target: Executive, source: ConcreteColleague2, content: quit"));
            // Still running after 300 ms shows the Executive did not stop on two quits; the third,
            // addressed to itself, ends it.
            Assert.False(Stops(exec, 300));
            exec.PostMessage(Message.MakeMessage(exec.Name, exec.Name, "quit"));
            Assert.True(Stops(exec));
        }

        [Fact]
        public void VerboseTracesMediatorAndSilencesColleague()
        {
            // Both settings are made before Start. The mediator's trace adds the received and
            // posting lines, and turning c1 quiet removes its received line, which DoesNotContain
            // checks.
            m.Verbose(true);
            c1.Verbose(false);
            Start(c1, exec);
            m.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "hello"));
            Assert.True(Shows(C1Reply));
            string text = output.ToString();
            Assert.Contains("mediator received:\n    target: ConcreteColleague1, source: Executive, content: hello", text);
            Assert.Contains("Mediator posting to ConcreteColleague1", text);
            Assert.Contains("Mediator posting to Executive", text);
            Assert.DoesNotContain("ConcreteColleague1 received", text);
        }
    }
}
