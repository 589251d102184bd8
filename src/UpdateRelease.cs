/*
 * Describes an available update: its version, installer address, expected SHA-256 and size.
 */
using System;

namespace DorbeRio.TacticoolConnector
{
    internal sealed class UpdateRelease
    {
        public string Version { get; set; }
        public Uri SetupUri { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public UpdateRelease() { Version = ""; Sha256 = ""; }
    }
}
