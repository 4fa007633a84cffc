using ICSharpCode.SharpZipLib.Zip;

namespace springPatcher.utils
{
    /// <summary>
    /// Wraps an already-open stream so SharpZipLib can read it as the content of an archive entry.
    /// </summary>
    public class CustomStaticDataSource : IStaticDataSource
    {
        private Stream _stream;

        // Implement method to use like a datasource
        public CustomStaticDataSource(Stream stream)
        {
            _stream = stream;
            // The stream must be seekable, because setting Position throws otherwise.
            _stream.Position = 0; //ensures that the stream is current set to the start for the reader

        }

        // Implement method for the IStaticDataSource
        public Stream GetSource()
        {
            return _stream;
        }

    }
}
