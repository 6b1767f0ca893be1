/*
 * Saves and loads world state as one binary file per map name, made of named sections that
 * components register with an order and with save and load callbacks that work on streams. The
 * sorted registrations decide the order for pausing owners, saving sections and loading them. Save
 * and Load each run as a single coroutine under RunOperation, which catches any exception and
 * reports success or failure once through the callback. File reading and writing run on a
 * background task, while section callbacks run on the main thread with their owners disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class WorldSerializer : MonoBehaviour
    {
        /// <summary>
        /// Kept sorted by order, then by ordinal id; for example the entries (B,1), (A,1) and (C,0)
        /// run as C, A, B.
        /// </summary>
        readonly List<Registration> registrations = new();
        readonly Dictionary<string, Registration> registrationsById = new(StringComparer.Ordinal);

        Coroutine operation;

        const byte MagicW = (byte)'W';
        const byte MagicS = (byte)'S';
        const byte MagicD = (byte)'D';
        const int MaxSectionIdBytes = 256;

        public bool IsBusy => operation != null;

        /// <summary>
        /// True while LoadRoutine clears and reloads world state, and reset in its finally block
        /// even when the load fails.
        /// </summary>
        public bool isLoadingInProgress { get; private set; }

        /// <summary>
        /// Discovery runs in both Awake and Start; when the same owner registers an existing id
        /// again, Register only updates that entry, so the second pass adds no duplicate sections.
        /// </summary>
        private void Awake()
        {
            DiscoverParticipants();
        }

        private void Start()
        {
            DiscoverParticipants();
        }

        /// <summary>
        /// An id held by a different owner throws. The same owner replaces order and callbacks in
        /// place, but that path returns before the sort, so a changed order is applied only at the
        /// next new registration.
        /// </summary>
        public void Register(string id, MonoBehaviour owner, int order, WorldSerializationSaveDelegate save, WorldSerializationLoadDelegate load)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("A serialization section id is required.", nameof(id));
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));
            if (save == null)
                throw new ArgumentNullException(nameof(save));
            if (load == null)
                throw new ArgumentNullException(nameof(load));

            if (registrationsById.TryGetValue(id, out Registration existing))
            {
                if (existing.owner != owner)
                    throw new InvalidOperationException($"Serialization section '{id}' is already registered by another component.");

                existing.order = order;
                existing.save = save;
                existing.load = load;
                return;
            }

            var registration = new Registration
            {
                id = id,
                order = order,
                owner = owner,
                save = save,
                load = load
            };

            registrations.Add(registration);
            registrationsById.Add(id, registration);
            registrations.Sort((left, right) =>
            {
                int comparison = left.order.CompareTo(right.order);
                return comparison == 0 ? string.CompareOrdinal(left.id, right.id) : comparison;
            });
        }

        public void Save(string mapName, Action<bool> onComplete = null)
        {
            StartOperation(SaveRoutine(mapName, onComplete), onComplete);
        }

        public void Load(string mapName, Action<bool> onComplete = null)
        {
            StartOperation(LoadRoutine(mapName, onComplete), onComplete);
        }

        /// <summary>
        /// While an operation runs, a new request is refused at once: a warning is logged and
        /// onComplete gets false synchronously.
        /// </summary>
        private void StartOperation(IEnumerator routine, Action<bool> onComplete)
        {
            if (operation != null)
            {
                Debug.LogWarning("[WorldSerializer] Save or load is already in progress.");
                if (onComplete != null)
                    onComplete(false);
                return;
            }

            operation = StartCoroutine(RunOperation(routine, onComplete));
        }

        /// <summary>
        /// Steps the routine by hand because C# does not allow yield return inside a try block that
        /// has a catch clause. Only MoveNext is wrapped, so an exception anywhere in the routine
        /// ends it as a failure. The first yield delays all work of a started operation to the next
        /// frame.
        /// </summary>
        IEnumerator RunOperation(IEnumerator routine, Action<bool> onComplete)
        {
            yield return null;
            bool success = false;
            Exception failure = null;
            while (true)
            {
                object current = null;
                bool advanced;
                try
                {
                    advanced = routine.MoveNext();
                    if (advanced)
                        current = routine.Current;
                }
                catch (Exception exception)
                {
                    failure = exception;
                    break;
                }

                if (!advanced)
                {
                    success = true;
                    break;
                }

                yield return current;
            }

            if (failure != null)
                Debug.LogException(failure);
            // Cleared before the callback runs, so the callback can start another save or load
            // without being refused.
            operation = null;
            onComplete?.Invoke(success);
        }

        /// <summary>
        /// Validation runs inside the first MoveNext, so a bad name reaches onComplete as false.
        /// </summary>
        IEnumerator SaveRoutine(string mapName, Action<bool> onComplete)
        {
            ValidateMapName(mapName);
            yield return null;

            // Owners stay disabled while sections are captured, so Unity does not call their
            // Update between callback steps that span frames.
            List<PauseState> pauseStates = PauseParticipants();
            try
            {
                var sections = new List<SectionData>(registrations.Count);
                for (int i = 0; i < registrations.Count; i++)
                {
                    Registration registration = registrations[i];
                    // Each section gets its own stream. A callback may return null to write
                    // synchronously, or an enumerator whose yielded values are passed on to Unity.
                    using var stream = new MemoryStream();
                    IEnumerator save = registration.save(stream);
                    if (save != null)
                    {
                        while (save.MoveNext())
                            yield return save.Current;
                    }

                    sections.Add(new SectionData { id = registration.id, payload = stream.ToArray() });
                }

                // Owners are re-enabled before the disk write because each payload was already
                // copied with ToArray; the finally block sets the same recorded values again and
                // also covers exits by exception.
                RestoreParticipants(pauseStates);
                string path = GetPath(mapName);
                // The write runs on a worker thread while this coroutine polls the task each
                // frame; a failure is rethrown here.
                Task writeTask = Task.Run(() => WriteFile(path, sections));
                yield return WaitForTask(writeTask);
                ThrowIfTaskFailed(writeTask);
            }
            finally
            {
                RestoreParticipants(pauseStates);
            }
        }

        /// <summary>
        /// The file is read and fully validated off the main thread before any world state is
        /// cleared, so a missing or malformed file fails the load before anything is reset.
        /// </summary>
        IEnumerator LoadRoutine(string mapName, Action<bool> onComplete)
        {
            ValidateMapName(mapName);
            string path = GetPath(mapName);

            Task<ParsedFile> readTask = Task.Run(() => ReadFile(path));
            yield return WaitForTask(readTask);
            ThrowIfTaskFailed(readTask);
            ParsedFile file = readTask.Result;

            yield return null;
            NavManager navManager = World.navManager;

            // Clearing follows a fixed order: pending commands, carried state and flow fields
            // first, then owners are paused and the coroutine waits on WaitForWorldLoadClear
            // before any section loads.
            isLoadingInProgress = true;
            // Stays null if a clearing call throws before pausing; RestoreParticipants returns
            // early on null.
            List<PauseState> pauseStates = null;
            try
            {
                World.commandService?.ClearForWorldLoad();
                World.playerController?.ClearCarriedStateForWorldLoad();
                navManager?.InvalidateAllFlowFields();
                pauseStates = PauseParticipants();
                if (navManager != null)
                    yield return navManager.WaitForWorldLoadClear();

                // Sections load in registration order, not file order; a registered id missing
                // from the file is skipped without calling its load, and unregistered file
                // sections are ignored.
                for (int i = 0; i < registrations.Count; i++)
                {
                    Registration registration = registrations[i];
                    SectionData section = FindSection(file, registration.id);
                    if (section != null)
                    {
                        using var stream = new MemoryStream(section.payload, false);
                        IEnumerator load = registration.load(stream);
                        if (load != null)
                        {
                            while (load.MoveNext())
                                yield return load.Current;
                        }
                    }
                }

                // Flow field indices are cleared only after every section has loaded, then one
                // more frame passes.
                World.lorrivexUtilities?.ClearAllFlowFieldIndices();
                yield return null;
            }
            finally
            {
                RestoreParticipants(pauseStates);
                isLoadingInProgress = false;
            }
        }

        void DiscoverParticipants()
        {
            // Finds every MonoBehaviour, inactive ones included, and lets each
            // IWorldSerializationParticipant register itself.
            MonoBehaviour[] behaviours = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is IWorldSerializationParticipant participant)
                    participant.RegisterWorldSerialization(this);
            }
        }

        /// <summary>
        /// Each distinct owner is recorded and disabled once, so an owner with several sections is
        /// later restored to its real enabled value rather than false; destroyed owners compare
        /// equal to null and are skipped.
        /// </summary>
        List<PauseState> PauseParticipants()
        {
            var list = new List<PauseState>(registrations.Count);
            var paused = new HashSet<MonoBehaviour>();
            for (int i = 0; i < registrations.Count; i++)
            {
                MonoBehaviour owner = registrations[i].owner;
                if (owner == null || !paused.Add(owner))
                    continue;

                list.Add(new PauseState { owner = owner, wasEnabled = owner.enabled });
                if (owner.enabled)
                    owner.enabled = false;
            }
            return list;
        }

        static void RestoreParticipants(List<PauseState> states)
        {
            if (states == null)
                return;

            for (int i = 0; i < states.Count; i++)
            {
                PauseState state = states[i];
                if (state.owner != null)
                    state.owner.enabled = state.wasEnabled;
            }
        }

        /// <summary>
        /// Linear ordinal search; ReadFile also uses it on the partly built result to reject
        /// duplicate ids.
        /// </summary>
        static SectionData FindSection(ParsedFile file, string id)
        {
            for (int i = 0; i < file.sections.Count; i++)
            {
                if (string.Equals(file.sections[i].id, id, StringComparison.Ordinal))
                    return file.sections[i];
            }
            return null;
        }

        static IEnumerator WaitForTask(Task task)
        {
            while (!task.IsCompleted)
                yield return null;
        }

        /// <summary>
        /// Rethrows the base exception instead of the AggregateException, so the logged error is
        /// the original one.
        /// </summary>
        static void ThrowIfTaskFailed(Task task)
        {
            if (task.IsCanceled)
                throw new OperationCanceledException();
            if (task.IsFaulted)
                throw task.Exception?.GetBaseException() ?? new InvalidOperationException("Background serialization task failed.");
        }

        /// <summary>
        /// Rejects blank names and any character from Path.GetInvalidFileNameChars, which includes
        /// '/', so the name stays a single file name.
        /// </summary>
        static void ValidateMapName(string mapName)
        {
            if (string.IsNullOrWhiteSpace(mapName))
                throw new ArgumentException("A map name is required.", nameof(mapName));
            if (mapName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("The map name contains invalid filename characters.", nameof(mapName));
        }

        static string GetPath(string mapName)
        {
            // For example, the map name "alpha" becomes alpha.world directly inside
            // Application.persistentDataPath.
            return Path.Combine(Application.persistentDataPath, mapName + ".world");
        }

        /// <summary>
        /// Layout: the bytes 'W', 'S', 'D', an Int32 section count, then per section an Int32 id
        /// byte length, the UTF-8 id, an Int32 payload length and the payload. One section with id
        /// "ab" and a 5-byte payload takes 3 + 4 + 4 + 2 + 4 + 5 = 22 bytes.
        /// </summary>
        static void WriteFile(string path, List<SectionData> sections)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // The file is built in memory and written with one WriteAllBytes call, so an invalid
            // id throws before the file on disk is replaced.
            using var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                writer.Write(MagicW);
                writer.Write(MagicS);
                writer.Write(MagicD);
                writer.Write(sections.Count);
                for (int i = 0; i < sections.Count; i++)
                {
                    SectionData section = sections[i];
                    byte[] idBytes = Encoding.UTF8.GetBytes(section.id);
                    if (idBytes.Length == 0 || idBytes.Length > MaxSectionIdBytes)
                        throw new InvalidDataException($"Invalid serialization section id '{section.id}'.");

                    byte[] payload = section.payload ?? Array.Empty<byte>();
                    writer.Write(idBytes.Length);
                    writer.Write(idBytes);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                }
                writer.Flush();
                File.WriteAllBytes(path, memory.ToArray());
            }
        }

        static ParsedFile ReadFile(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("World save file was not found.", path);

            using var stream = new MemoryStream(File.ReadAllBytes(path), false);
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            // Seven bytes is the minimum: three magic bytes plus the Int32 section count.
            if (stream.Length < 7 || reader.ReadByte() != MagicW ||
                reader.ReadByte() != MagicS || reader.ReadByte() != MagicD)
                throw new InvalidDataException("Invalid world save header.");

            int count = reader.ReadInt32();
            if (count < 0)
                throw new InvalidDataException("Invalid world save section count.");

            var result = new ParsedFile();
            for (int i = 0; i < count; i++)
            {
                int idLength = reader.ReadInt32();
                // Each length is checked against the bytes left, because BinaryReader.ReadBytes
                // returns a shorter array at end of stream instead of throwing.
                if (idLength <= 0 || idLength > MaxSectionIdBytes || idLength > stream.Length - stream.Position)
                    throw new InvalidDataException("Invalid world save section id length.");

                string id = Encoding.UTF8.GetString(reader.ReadBytes(idLength));
                int payloadLength = reader.ReadInt32();
                if (payloadLength < 0 || payloadLength > stream.Length - stream.Position)
                    throw new InvalidDataException($"Invalid world save section '{id}'.");
                if (FindSection(result, id) != null)
                    throw new InvalidDataException($"Duplicate world save section '{id}'.");

                result.sections.Add(new SectionData { id = id, payload = reader.ReadBytes(payloadLength) });
            }

            // Any bytes after the last declared section make the whole file invalid.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("World save contains trailing data.");

            return result;
        }

        private sealed class Registration
        {
            public string id;
            public int order;
            public MonoBehaviour owner;
            public WorldSerializationSaveDelegate save;
            public WorldSerializationLoadDelegate load;
        }

        private sealed class SectionData
        {
            public string id;
            public byte[] payload;
        }

        private sealed class ParsedFile
        {
            public readonly List<SectionData> sections = new();
        }

        private sealed class PauseState
        {
            public MonoBehaviour owner;
            public bool wasEnabled;
        }
    }
}
