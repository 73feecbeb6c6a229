/*
 * Holds a launcher version string in one public field.
 */
using System;

namespace SelviRo
{
    public sealed class LauncherVersionFile { public string Version; }
}
