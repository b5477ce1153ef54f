using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Web;

namespace FileUploadServ
{
    public class GZipRequestDecompressingModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += (sender, e) =>
            {
                var request = (sender as HttpApplication).Request;

                var header = request.Headers["Content-Encoding"];
                // Only an exact "gzip" encoding, ignoring case, is unwrapped; other encodings pass
                // through unchanged.
                if (String.Equals(header, "gzip", StringComparison.OrdinalIgnoreCase))
                {
                    // Wrapping the request filter decompresses the body before the service reads
                    // it.
                    request.Filter = new GZipStream(request.Filter, CompressionMode.Decompress);
                    // The header is removed, where the pipeline lets it be changed, so later
                    // handlers do not decompress the body again.
                    if (HttpRuntime.UsingIntegratedPipeline)
                        request.Headers.Remove("Content-Encoding");
                }
            };
        }

        public void Dispose() { }
    }


    
}
