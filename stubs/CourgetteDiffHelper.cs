// Stand-in for the client's binary patcher (IxneVia.Client.CommonUtils.Utils.CourgetteDiffHelper), which no
// package serves. It applies patches in a small format of its own, all integers little-endian:
//   "IXPATCH1"                      8 bytes, the format's mark
//   length of the existing file     int64
//   MD5 of the existing file        16 bytes
//   then operations up to the end:
//     'C' offset:int64 count:int64  copy count bytes of the existing file from offset
//     'I' count:int32 bytes         insert these count bytes
// A patch made for another file does not fit: ApplyDiff returns false and leaves no output.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class CourgetteDiffHelper
    {
        public static readonly byte[] PatchMark = Encoding.ASCII.GetBytes("IXPATCH1");

        public class ApplyDiffParams
        {
            /// <summary>
            /// Carried for the client's patcher; the stand-in leaves the check of the package's MD5 to the
            /// caller, which makes it after packing the patched output.
            /// </summary>
            public string OutputFileMD5 { get; set; }
        }

        public static bool IsValid => true;

        public static bool ApplyDiff(string existingFile, string diffFile, string outputFile, ApplyDiffParams param)
        {
            byte[] existing = File.ReadAllBytes(existingFile);
            bool applied = false;
            using (var patch = new BinaryReader(File.OpenRead(diffFile)))
            using (var output = File.Create(outputFile))
            {
                applied = patch.ReadBytes(PatchMark.Length).SequenceEqual(PatchMark)
                    && patch.ReadInt64() == existing.Length
                    && patch.ReadBytes(16).SequenceEqual(MD5.HashData(existing))
                    && applyOperations(patch, existing, output);
            }
            if (!applied)
                File.Delete(outputFile);
            return applied;
        }

        private static bool applyOperations(BinaryReader patch, byte[] existing, Stream output)
        {
            while (patch.BaseStream.Position < patch.BaseStream.Length)
            {
                char operation = (char)patch.ReadByte();
                if (operation == 'C')
                {
                    long offset = patch.ReadInt64();
                    long count = patch.ReadInt64();
                    if (offset < 0 || count < 0 || offset + count > existing.Length)
                        return false;
                    output.Write(existing, (int)offset, (int)count);
                }
                else if (operation == 'I')
                {
                    int count = patch.ReadInt32();
                    byte[] bytes = patch.ReadBytes(count);
                    if (bytes.Length != count)
                        return false;
                    output.Write(bytes, 0, count);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
    }
}
