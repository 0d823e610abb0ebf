/*
 * Holds one multipart part: either a text field stored as UTF-8 bytes, or a file with its name and
 * raw bytes. Type tells GetPostData which header to write.
 */
using System;
using System.Text;

namespace PellaRel.Common
{
    public class HttpPostDataParam
    {
        public enum PostDataParamType { Field, File };

        public string Name;
        public string FileName;
        public byte[] Value;
        public PostDataParamType Type;

        public HttpPostDataParam(string name, string value)
        {
            Name = name;
            Value = Encoding.UTF8.GetBytes(value);
            Type = PostDataParamType.Field;
        }

        public HttpPostDataParam(string name, string filename, byte[] value)
        {
            Name = name;
            // The array reference is kept as given, so later changes to that array show up in the
            // built body.
            Value = value;
            FileName = filename;
            Type = PostDataParamType.File;
        }
    }
}
