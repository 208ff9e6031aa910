// Shared by the stand-ins in stubs/tools and stubs/Management: the state folder both answer from, and the services
// it holds until the tools stand-in first writes services.txt.
using System;
using System.IO;

namespace WrpStubs
{
    internal static class StubState
    {
        // services.txt rows: name, start type (auto|demand|disabled), state (RUNNING|STOPPED).
        internal static readonly string[] DefaultServices =
        {
            "W32Time\tauto\tRUNNING", "RemoteRegistry\tauto\tRUNNING", "upnphost\tdemand\tRUNNING",
            "DiagTrack\tauto\tRUNNING", "dmwappushservice\tdemand\tRUNNING", "LanmanWorkstation\tauto\tRUNNING",
            "RemoteAccess\tdisabled\tSTOPPED", "VSS\tdemand\tSTOPPED",
        };

        // A file in $WRP_STUB_STATE (default ~/.wrp-stubs); the folder is made when missing.
        internal static string PathOf(string file)
        {
            string dir = Environment.GetEnvironmentVariable("WRP_STUB_STATE");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wrp-stubs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }
    }
}
