/*
 * Participants register with a WorldSerializer; save and load steps are coroutine delegates that
 * each receive a MemoryStream and return an IEnumerator.
 */
using System.Collections;
using System.IO;

namespace LORRIVEX
{
    public delegate IEnumerator WorldSerializationSaveDelegate(MemoryStream stream);
    public delegate IEnumerator WorldSerializationLoadDelegate(MemoryStream stream);

    public interface IWorldSerializationParticipant
    {
        void RegisterWorldSerialization(WorldSerializer serializer);
    }
}
