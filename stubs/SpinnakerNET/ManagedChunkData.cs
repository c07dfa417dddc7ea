// Stand-in for the SpinnakerNET camera SDK (a device; not served): the chunk data an image carries. The
// simulated camera has no inference engine, so its images carry chunk data with no result and no boxes.
namespace SpinnakerNET
{
    public enum InferenceBoundingBoxType { Rectangle, Circle, RotatedRectangle }

    public class InferenceBoundingBox
    {
        public InferenceBoundingBox(InferenceBoundingBoxType boxType, short classId, float confidence, short topLeftX, short topLeftY, short bottomRightX, short bottomRightY)
        {
            BoxType = boxType;
            ClassId = classId;
            Confidence = confidence;
            RectangleTopLeftX = topLeftX;
            RectangleTopLeftY = topLeftY;
            RectangleBottomRightX = bottomRightX;
            RectangleBottomRightY = bottomRightY;
        }

        public InferenceBoundingBoxType BoxType { get; }
        public short ClassId { get; }
        public float Confidence { get; }
        public short RectangleTopLeftX { get; }
        public short RectangleTopLeftY { get; }
        public short RectangleBottomRightX { get; }
        public short RectangleBottomRightY { get; }
    }

    public class InferenceBoundingBoxResult
    {
        private readonly InferenceBoundingBox[] boxes;

        public InferenceBoundingBoxResult(params InferenceBoundingBox[] boxes) { this.boxes = boxes; }

        public short BoxCount => (short)boxes.Length;

        public InferenceBoundingBox this[short index] => boxes[index];
    }

    public class ManagedChunkData
    {
        public ManagedChunkData() : this(0, 0, new InferenceBoundingBoxResult()) { }

        public ManagedChunkData(long inferenceResult, double inferenceConfidence, InferenceBoundingBoxResult inferenceBoundingBoxResult)
        {
            InferenceResult = inferenceResult;
            InferenceConfidence = inferenceConfidence;
            InferenceBoundingBoxResult = inferenceBoundingBoxResult;
        }

        public long InferenceResult { get; }
        public double InferenceConfidence { get; }
        public InferenceBoundingBoxResult InferenceBoundingBoxResult { get; }
    }
}
