/*
 * Seam whose Evaluate call decides whether an update restart may go ahead.
 */
namespace SyroRio.Companion.Core.Updates;

public interface IUpdateRestartGate
{
    UpdateRestartDecision Evaluate();
}
