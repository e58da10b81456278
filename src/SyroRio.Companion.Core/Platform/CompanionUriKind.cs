/*
 * Kinds of companion URI, with Unknown as the zero default value.
 */
namespace SyroRio.Companion.Core.Platform;

public enum CompanionUriKind
{
    Unknown,
    Open,
    Pair,
    Join,
}
