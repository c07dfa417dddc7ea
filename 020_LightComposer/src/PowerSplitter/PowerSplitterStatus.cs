/*
 * Lists the states a power splitter can take: OPA, PumpOutput or Undefined.
 */
namespace LightComposer.PowerSplitter
{
    public enum PowerSplitterStatus { OPA, PumpOutput, Undefined };
}
