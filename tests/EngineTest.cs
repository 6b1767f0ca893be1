using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORRIVEX.Tests
{
    /// <summary>
    /// Base of the tests that run the stand-in's player loop: a fresh persistent folder, and
    /// every object destroyed and the loop reset afterwards.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        /// <summary>
        /// Each test object gets its own folder, so save files written by one test never show up in
        /// another.
        /// </summary>
        protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "lorrivex-tests", Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            // The loop is reset before anything else in the test, which gives each test an empty
            // loop to start from.
            EngineLoop.Reset();
            Application.persistentDataPath = dataPath;
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame();
            }
        }

        /// <summary>Runs frames until the condition holds; file work runs on other threads, so real time passes too.</summary>
        protected static void UntilDone(Func<bool> done, int maxFrames = int.MaxValue)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Stops at the first of three: the condition holds, maxFrames have run, or 60 seconds
            // of real time have passed. A timeout does not throw, so the caller's assertion is
            // what fails.
            for (int i = 0; i < maxFrames && !done() && clock.Elapsed.TotalSeconds < 60; i++)
            {
                EngineLoop.RunFrame();
                // Gives the worker threads doing the file work time to advance between frames.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>The bytes of a world save file holding these sections, in WorldSerializer's layout.</summary>
        internal static byte[] WorldFile(params (string id, byte[] payload)[] sections)
        {
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory);
            // Layout: 3 magic bytes, Int32 section count, then for each section an Int32 id
            // length, the id bytes, an Int32 payload length and the payload. One section
            // "test.section" with payload {1,2,3} takes 3+4+4+12+4+3 = 30 bytes.
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WSD"));
            writer.Write(sections.Length);
            foreach (var (id, payload) in sections)
            {
                // This writes the char count, which equals the byte count only for ASCII ids.
                writer.Write(id.Length);
                writer.Write(System.Text.Encoding.UTF8.GetBytes(id));
                writer.Write(payload.Length);
                writer.Write(payload);
            }
            return memory.ToArray();
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            if (Directory.Exists(dataPath))
            {
                // The recursive delete also removes any save files the test wrote.
                Directory.Delete(dataPath, true);
            }
        }
    }
}
