/*
 * ScriptableObject asset holding a release type, build number and app id, created through the
 * editor's Build/Release Settings menu entry.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ReleaseSettings", menuName = "Build/Release Settings", order = 1)]
public class ReleaseSettings : ScriptableObject
{
    public enum ReleaseType
    {
        Patreon, Steam, Demo
    }
    public enum AppId
    {
        BETA, RELEASE
    }

    public ReleaseType releaseType;
    public int build;
    public AppId appId;
}
