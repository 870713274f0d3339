using System;
using System.Runtime.CompilerServices;

namespace NationalInstruments.Internal
{
    internal class NIAssemblyInfo
    {
        public const string Version = "23.5.1.0";
        public const string ReadableFileVersion = "23.5.1f35";
        public const string FileVersion = "23.5.1.49187";
    }
}
