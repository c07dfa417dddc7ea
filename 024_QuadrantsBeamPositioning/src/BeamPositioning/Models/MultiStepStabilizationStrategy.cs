/*
 * Names the strategies for running several stabilization steps: one by one, together or mixed.
 */
namespace BeamPositioning.Models
{
    public enum MultiStepStabilizationStrategy
    {
        OneByOne,
        Together,
        Mixed
    }
}
