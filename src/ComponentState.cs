/*
 * Names six component states, from Ok through Invalid, as a plain enum.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace ClearDesk;

internal enum ComponentState { Ok, NoManifest, Missing, Mismatch, Busy, Invalid }
