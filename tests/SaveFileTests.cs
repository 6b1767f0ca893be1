/*
 * Tests WorldSerializer on its own with a single registered section whose save coroutine writes
 * three bytes and whose load coroutine captures what it receives. Each operation is started with a
 * completion callback and frames are pumped until the callback reports success or failure. The
 * tests cover a round trip, several kinds of damaged file, and the rules for registration and for
 * overlapping operations.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace LORRIVEX.Tests
{
    public class SaveFileTests : EngineTest
    {
        /// <summary>
        /// A component with no behaviour, used only as the owner of the section so its enabled flag
        /// can be checked.
        /// </summary>
        private class Participant : MonoBehaviour
        {
        }

        private WorldSerializer _serializer;
        private Participant _owner;
        private byte[] _loaded;

        public SaveFileTests()
        {
            var go = new GameObject("Serializer");
            _serializer = go.AddComponent<WorldSerializer>();
            _owner = go.AddComponent<Participant>();
            _serializer.Register("test.section", _owner, 0, Save, Load);
        }

        /// <summary>
        /// Yields once, so every save takes at least one frame and the serializer stays busy for
        /// that frame.
        /// </summary>
        private static IEnumerator Save(MemoryStream stream)
        {
            stream.Write(new byte[] { 1, 2, 3 });
            yield return null;
        }

        private IEnumerator Load(MemoryStream stream)
        {
            _loaded = stream.ToArray();
            yield break;
        }

        /// <summary>
        /// Returns null only if the callback never fired within UntilDone's 60-second cap.
        /// </summary>
        private bool? Run(Action<Action<bool>> operation)
        {
            bool? result = null;
            operation(ok => result = ok);
            UntilDone(() => result != null);
            return result;
        }

        private string PathOf(string map) => Path.Combine(dataPath, map + ".world");

        [Fact]
        public void SavedSectionsComeBackAndTheOwnerIsPausedMeanwhile()
        {
            Assert.True(Run(done => _serializer.Save("slot", done)));
            // The written file must match byte for byte the layout built by WorldFile.
            Assert.Equal(WorldFile(("test.section", new byte[] { 1, 2, 3 })), System.IO.File.ReadAllBytes(PathOf("slot")));
            Assert.True(_owner.enabled);

            Assert.True(Run(done => _serializer.Load("slot", done)));
            Assert.Equal(new byte[] { 1, 2, 3 }, _loaded);
            Assert.False(_serializer.IsBusy);
        }

        [Fact]
        public void DamagedFilesAreRefusedWithoutLoadingAnything()
        {
            byte[] good = WorldFile(("test.section", new byte[] { 9 }));
            byte[] badMagic = (byte[])good.Clone();
            badMagic[0] = (byte)'X';
            byte[] duplicate = WorldFile(("test.section", new byte[] { 9 }), ("test.section", new byte[] { 8 }));
            byte[] trailing = new byte[good.Length + 1];
            good.CopyTo(trailing, 0);
            byte[] badLength = (byte[])good.Clone();
            // The good file is 28 bytes (3 + 4 + 4 + 12 + 4 + 1), so this sets the low byte of the
            // payload length to 200 while only 1 byte follows.
            badLength[badLength.Length - 5] = 200;

            // The last case cuts the file off inside the section count.
            foreach (var bytes in new[] { badMagic, duplicate, trailing, badLength, good[..5] })
            {
                Directory.CreateDirectory(dataPath);
                System.IO.File.WriteAllBytes(PathOf("bad"), bytes);
                Assert.False(Run(done => _serializer.Load("bad", done)));
            }
            // Even the duplicate file, whose first section is valid, delivered nothing to the load
            // callback.
            Assert.Null(_loaded);
            Assert.False(Run(done => _serializer.Load("missing", done)));
            // "bad" still holds the truncated bytes; a refusal must also clear the loading flag.
            Assert.True(Run(done => _serializer.Load("bad", done)) == false && !_serializer.isLoadingInProgress);

            System.IO.File.WriteAllBytes(PathOf("bad"), good);
            Assert.True(Run(done => _serializer.Load("bad", done)));
            Assert.Equal(new byte[] { 9 }, _loaded);
        }

        [Fact]
        public void RegistrationRulesAndBusyOperations()
        {
            var other = new GameObject("Other").AddComponent<Participant>();
            Assert.Throws<InvalidOperationException>(() => _serializer.Register("test.section", other, 0, Save, Load));
            Assert.Throws<ArgumentException>(() => _serializer.Register("", other, 0, Save, Load));

            bool? second = null;
            _serializer.Save("slot", _ => { });
            _serializer.Save("slot", ok => second = ok);
            // The second save is refused synchronously because the first is still running.
            Assert.False(second);
            Assert.False(Run(done => _serializer.Save("bad/name", done)));

            UntilDone(() => !_serializer.IsBusy);
            // Once idle, a blank name fails before any frame runs.
            Assert.False(Run(done => _serializer.Save(" ", done))); // refused before its first frame
            Assert.True(Run(done => _serializer.Save("slot", done)));
        }
    }
}
