/////////////////////////////////////////////////////////////////////////////
// Mediator.cs - Implements the Mediator Pattern                           //
// ver 1.0                                                                 //
/////////////////////////////////////////////////////////////////////////////
//
//  Use this demonstration to add behavior to your project.
//      Colleagues must Start(), which causes their ProcessMessages() to run,
//  The demonstration just exercises the messge mechanism, showing how
//  communication can be handled by mediators instead of between the 
//  communicating objects.  In this case, Exectuve, ConcreteColleague1, and
//  ConcreteColleague2 never communicate directly.  They just send messages
//  through the mediator and await responses.
//

using System;
using System.Collections.Generic;
using System.Threading;

namespace Mediator
{
    using SWTools;

    /// <summary>
    /// Plain carrier for one routed message: target and source are colleague or mediator names that
    /// the mediator uses as lookup keys, and content is free text, except that the exact string
    /// "quit" signals shutdown to the colleagues below.
    /// </summary>
    public class Message
    {
        public string target { get; set; }
        public string source { get; set; }
        public string content { get; set; }

        /// <summary>
        /// Argument order is target first, then source. Replies are built by passing the incoming
        /// source as the new target, which routes an answer back to whoever sent the message.
        /// </summary>
        public static Message MakeMessage(string target, string source, string content)
        {
            Message msg = new Message();
            msg.source = source;
            msg.target = target;
            msg.content = content;
            return msg;
        }
        public string ShowMessage()
        {
            return "target: " + target + ", source: " + source + ", content: " + content;
        }
    }

    //must be base class for concrete mediators
    //interface underspecifies the required behavior
    public abstract class Mediator
    {
        /// <summary>
        /// Keyed by Colleague.Name. Every routed target must be a key here or the mediator's own
        /// Name, because the Dictionary indexer throws KeyNotFoundException for an unknown name.
        /// </summary>
        protected Dictionary<string, Colleague> ColleagueLookup = new Dictionary<string, Colleague>();
        /// <summary>
        /// Inbound queue that any colleague thread fills through PostMessage and only the
        /// mediator's own thread drains, so the queue is the only thing those threads share.
        /// </summary>
        protected BlockingQueue<Message> q = new BlockingQueue<Message>();
        protected Thread t = null;
        protected bool verbose = false;
        /// <summary>
        /// Runs on the thread created by Start and is expected to loop forever, pulling messages
        /// with GetMessage.
        /// </summary>
        protected abstract void ProcessMessages();
        //set verbose
        public void Verbose(bool verb)
        {
            verbose = verb;
        }
        public string Name { get; set; }
        public void Register(Colleague coll)
        {
            // Indexer assignment, so registering a second colleague with the same Name replaces
            // the first. Size then counts distinct names, not calls.
            ColleagueLookup[coll.Name] = coll;
        }
        public void PostMessage(Message msg) { q.enQ(msg); }
        protected Message GetMessage() { return q.deQ(); }
        /// <summary>
        /// Executive compares its count of quit messages against this value. In the demo it is 3:
        /// c1, c2 and exec.
        /// </summary>
        public int Size() { return ColleagueLookup.Count; }//number of colleagues that mediator registered
        public void Start()
        {
            t = new Thread(ProcessMessages);
            // Background thread, so its endless loop does not keep the process alive once the
            // foreground colleague threads have ended.
            t.IsBackground = true;
            t.Start();
        }
    }

    public class ConcreteMediator : Mediator
    {
        public ConcreteMediator(string name)
        {
            Name = name;
        }
        protected override void ProcessMessages()
        {
            while (true)
            {
                // process message
                Message msg = GetMessage();
                // Mediator verbose defaults to false, unlike colleagues.
                if (verbose)
                    Console.Write("\n  mediator received:\n    " + msg.ShowMessage());
                // pass along messages sent to registered colleagues
                if (msg.target == Name)
                {
                    // A message addressed to the mediator is answered rather than forwarded. The
                    // source and target are swapped, so the reply goes back to the sender, and
                    // "quit" is echoed as "quit".
                    Message reply = Message.MakeMessage(msg.source, msg.target, "mediator replying");
                    if (msg.content == "quit")
                        reply.content = "quit";
                    ColleagueLookup[reply.target].PostMessage(reply);
                    if (verbose)
                        Console.Write("\n  Mediator posting to {0}", reply.target);
                }
                else
                {
                    // Pure forwarding: the message object is passed unchanged, source included, so
                    // the receiver replies to the original sender and not to the mediator.
                    ColleagueLookup[msg.target].PostMessage(msg);
                    if (verbose)
                        Console.Write("\n  Mediator posting to {0}", msg.target);
                }
            }
        }
    }

    /// <summary>
    /// Each colleague owns an inbox queue filled by the mediator or by Main and drained by its own
    /// thread. Subclasses send only through the mediator.
    /// </summary>
    public abstract class Colleague
    {
        protected Mediator mediator = null;
        protected BlockingQueue<Message> q = new BlockingQueue<Message>();
        protected Thread t = null;
        /// <summary>
        /// Defaults to true, but only ConcreteColleague1 checks it. ConcreteColleague2 and
        /// Executive always print.
        /// </summary>
        protected bool verbose = true;
        // must define these for colleagues
        public abstract void ProcessMessages();
        public string Name {get; set; }
        public void Verbose(bool verb) { verbose = verb; }
        public void Start()
        {
            // Not marked background, so each colleague thread keeps the process alive until its
            // ProcessMessages loop breaks.
            t = new Thread(ProcessMessages);
            t.Start();
        }
        /// <summary>
        /// Requires Start to have been called first; before that t is null.
        /// </summary>
        public void Wait() { t.Join(); }
        public void PostMessage(Message msg) { q.enQ(msg); }
        protected Message GetMessage() { return q.deQ(); }
    }
    // subclass defines ProcessMessages
    public class ConcreteColleague1 : Colleague
    {
        public ConcreteColleague1(string name, Mediator m)
        {
            Name = name;
            mediator = m;
        }
        public override void ProcessMessages()
        {
            while (true)
            {
                Message msg = GetMessage();
                if (verbose)
                    Console.Write("\n  {0} received:\n    {1}", Name, msg.ShowMessage());
                Message reply = null;
                // Any content other than exactly "quit" gets an acknowledgement addressed to the
                // sender, sent by way of the mediator.
                if (msg.content != "quit")
                {
                    reply = Message.MakeMessage(msg.source, Name, (Name + " replying"));
                    mediator.PostMessage(reply);
                }
                else
                {
                    // The quit is echoed back to the sender before the loop exits. That echo is
                    // what lets Executive count this colleague as finished.
                    reply = Message.MakeMessage(msg.source, Name, "quit");
                    mediator.PostMessage(reply);
                    Console.Write("\n  {0} quitting", Name);
                    break;
                }
            }
        }
    }

    // subclass defines ProcessMessages
    public class ConcreteColleague2 : Colleague
    {
        public ConcreteColleague2(string name, Mediator m)
        {
            Name = name;
            mediator = m;
        }
        public override void ProcessMessages()
        {
            while (true)
            {
                Message msg = GetMessage();
                // Prints on every message, ignoring the verbose flag.
                Console.Write("\n  {0} received:\n    {1}", Name, msg.ShowMessage());
                Message reply = null;
                if (msg.content != "quit")
                {
                    reply = Message.MakeMessage(msg.source, Name, (Name + " replying"));
                    mediator.PostMessage(reply);
                }
                else
                {
                    reply = Message.MakeMessage(msg.source, Name, "quit");
                    mediator.PostMessage(reply);
                    Console.Write("\n  {0} quitting", Name);
                    break;
                }
            }
        }
    }

    // subclass defines ProcessMessages
    public class Executive : Colleague
    {
        public Executive(string name, Mediator m)
        {
            Name = name;
            mediator = m;
        }
        public override void ProcessMessages()
        {
            // Counts quit messages addressed to this executive. Shutdown needs one per registered
            // colleague, including the executive's own self-addressed quit.
            int quitcount = 0;
            while (true)
            {
                Message msg = GetMessage();
                Console.Write("\n  {0} received message:\n    {1}", Name, msg.ShowMessage());
                // shut down if done
                if (msg.content == "quit" && msg.target == Name)
                    if (++quitcount == mediator.Size())
                    {
                        // Demo trace: the quit sent to c1 comes back as a quit from c1, giving 1,
                        // and the same for c2 gives 2. The self-quit gives 3, which equals Size,
                        // so the loop ends whatever order the three arrive in.
                        Console.Write("\n  {0} quitting", Name);
                        break;
                    }
                // send message to Mediator
                if (msg.target != Name)
                    mediator.PostMessage(msg);
            }
        }
    }

    class TestMediator
    {
        /// <summary>
        /// Main never calls the mediator or the workers for sending. It queues every message in
        /// exec's inbox, and exec forwards anything not addressed to itself through the mediator.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Write("\n  Demonstrating Mediator Pattern");
            Console.Write("\n ================================\n");
            //make mediator
            ConcreteMediator m = new ConcreteMediator("ConcreteMediator");
            // just manufacture and send messages
            // - nothing implies mediator is running on different thread
            Executive exec = new Executive("Executive", m);
            ConcreteColleague1 c1 = new ConcreteColleague1("ConcreteColleague1", m);
            ConcreteColleague2 c2 = new ConcreteColleague2("ConcreteColleague2", m);
            //register colleagues with mediator
            m.Register(c1);
            // All three must be registered before any thread starts routing, because a lookup for
            // an unregistered target throws on the mediator thread.
            m.Register(c2);
            m.Register(exec);
            m.Verbose(false);
            // start threads
            m.Start();      //method part of mediator class
            // Starting order is not critical: a message posted before a thread starts waits in
            // that thread's queue.
            c1.Start();
            c2.Start();
            exec.Start();
            // send messages
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name,"Message #1 from " + exec.Name));
            // Each of these four messages produces one "replying" answer that the mediator routes
            // back to exec, where it is printed and not forwarded, since its target is exec.
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name,"Message #2 from " + exec.Name));
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name,"Message #1 from " + exec.Name));
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name, "Message #2 from " + exec.Name));
            //message to end all the threads
            exec.PostMessage(Message.MakeMessage(c1.Name, exec.Name, "quit"));
            // These two quits make c1 and c2 end their loops, and each one's echoed quit counts
            // toward exec's shutdown.
            exec.PostMessage(Message.MakeMessage(c2.Name, exec.Name, "quit"));
            // The self-addressed quit supplies exec's own share of the Size count. It is not
            // forwarded, because its target equals exec's Name.
            exec.PostMessage(Message.MakeMessage(exec.Name, exec.Name, "quit"));
            //wait for executive thread to finish
            exec.Wait();
            // Only exec is joined. c1 and c2 have already sent their quit echoes, and the mediator
            // thread is background.
            Console.Write("\n\n  Press key to quit");
            Console.ReadKey();
        }
    }
}
