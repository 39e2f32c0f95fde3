/*
 * Declares one operation taking source and target paths and float size limits.
 */
namespace ClockIn
{
    public interface ComFuncInterFace
    {
        void DoResizeImage(string sourceFile, string targetFile, float maxWidth, float maxHeight);
    }
}
