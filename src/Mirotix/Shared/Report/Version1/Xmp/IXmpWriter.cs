namespace Mirotix.Shared.Report.Version1.Xmp
{
    /// <summary>
    /// Writes XMP metadata into report assets. The report code only passes it along.
    /// </summary>
    public interface IXmpWriter
    {
    }
}
