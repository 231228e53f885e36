/*
 * Three startup choices: none, via the registry, or via a folder.
 */
namespace ClearDesk;

internal enum StartupMode { None, Registry, Folder }
