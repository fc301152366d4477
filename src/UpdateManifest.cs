using System;

namespace MelvoTor
{
    // A release file as Updater.Read found it, signature checked.
    internal sealed class UpdateManifest
    {
        public string App, Version, Date, Note;
        public UpdateFile Windows, Android;
        // Where the manifest was fetched from; the files lie beside it.
        public Uri Source;
    }

    // One "windows" or "android" line: the file's name, size and hash.
    internal sealed class UpdateFile
    {
        public string Name, Sha256;
        public long Size, VersionCode;
    }

    // An update refused for the reason it carries.
    internal sealed class UpdateRefused : Exception
    {
        public UpdateRefused(string reason) : base(reason) { }
    }
}
