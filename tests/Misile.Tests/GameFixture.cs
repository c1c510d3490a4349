/*
 * Runs one Game1, shared by every test in the "Game" collection with test parallelization off, on
 * a dedicated thread. Do queues an action to that thread, blocks until it ends and rethrows its
 * exception on the caller with the original stack. Frames and RunUntil step the game with
 * RunOneFrame on the same thread. Dispose disposes the game there and then ends the thread. Priv
 * reads and writes fields by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Misile.Tests
{
    // One Game1 for the tests that need the window; MonoGame wants every call on the thread that made it.
    public class GameFixture : IDisposable
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Thread thread;
        internal Game1 Game;

        public GameFixture()
        {
            // The thread runs queued actions in order until CompleteAdding ends the enumeration.
            thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.Start();
            // One frame initializes the game and loads its content, so the stage exists before any
            // test reads it.
            Do(() => { Game = new Game1(); Game.RunOneFrame(); });
        }

        public void Do(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
        }

        public void Frames(int count)
        {
            Do(() => { for (int i = 0; i < count; i++) Game.RunOneFrame(); });
        }

        public void RunUntil(Func<bool> done, int maxFrames = 600)
        {
            Do(() => { for (int i = 0; i < maxFrames && !done(); i++) Game.RunOneFrame(); });
            // The condition is checked again on the test thread, so a run that stopped at
            // maxFrames fails with this message.
            Assert.True(done(), "the game did not get there in " + maxFrames + " frames");
        }

        public void Dispose()
        {
            Do(() => Game.Dispose());
            // Without CompleteAdding the consuming loop would block forever and Join would never
            // return.
            work.CompleteAdding();
            thread.Join();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    // The game keeps its state in private fields, as XNA games do.
    static class Priv
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object o, string name)
        {
            // GetField only finds fields declared on the object's runtime type. A wrong name gives
            // null and then a NullReferenceException.
            return (T)o.GetType().GetField(name, Flags).GetValue(o);
        }

        public static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, Flags).SetValue(o, value);
        }
    }
}
