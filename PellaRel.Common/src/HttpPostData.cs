/*
 * Builds a multipart/form-data request body from an ordered list of named text fields and files.
 * The AddPostParameter overloads append HttpPostDataParam entries, and GetPostData writes them in
 * the order they were added, each behind a boundary line, then ends the body with the closing
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PellaRel.Common
{
    public class HttpPostData
    {
        /// <summary>
        /// The Content-Type header sent with this body must name this same boundary, because every
        /// part and the closing line are delimited by it.
        /// </summary>
        public const string Boundary = "WebKitFormBoundaryAaB03x";

        private List<HttpPostDataParam> postParams;

        public HttpPostData()
        {
            postParams = new List<HttpPostDataParam>();
        }

        // Converts the specified POST data parameters to a BYTE array.
        public byte[] GetPostData()
        {
            byte[] result;
            using (MemoryStream stream = new MemoryStream())
            {
                // Each part starts with CRLF, "--" and the boundary, then CRLF. The trailer adds
                // "--" after the boundary to mark the end of the body.
                byte[] separatorBytes = Encoding.UTF8.GetBytes("\r\n--" + Boundary + "\r\n");
                byte[] trailerBytes = Encoding.UTF8.GetBytes("\r\n--" + Boundary + "--\r\n");

                foreach (HttpPostDataParam param in postParams)
                {
                    // Seperating
                    stream.Write(separatorBytes, 0, separatorBytes.Length);

                    // Writing parameter name.
                    if (param.Type == HttpPostDataParam.PostDataParamType.File)
                    {
                        byte[] writeBytes = Encoding.UTF8.GetBytes(String.Format(
                            "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n",
                            param.Name, param.FileName));
                        stream.Write(writeBytes, 0, writeBytes.Length);
                        // Value bytes are written raw with no CRLF of their own. The next part's
                        // separator, or the trailer, starts with the CRLF that ends them.
                        stream.Write(param.Value, 0, param.Value.Length);
                    }
                    else
                    {
                        byte[] writeBytes = Encoding.UTF8.GetBytes(String.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n",
                            param.Name));
                        stream.Write(writeBytes, 0, writeBytes.Length);
                        stream.Write(param.Value, 0, param.Value.Length);
                    }
                }
                // With no parameters added, the body is only this closing line.
                stream.Write(trailerBytes, 0, trailerBytes.Length);
                result = stream.ToArray();
                stream.Close();
            }
            return result;
        }
        
        public void AddPostParameter(string name, string value)
        {
            postParams.Add(new HttpPostDataParam(name, value));
        }

        public void AddPostParameter(string name, string filename, byte[] value)
        {
            postParams.Add(new HttpPostDataParam(name, filename, value));
        }
    }
}
