// Stand-in for the client's shared utilities (IxneVia.Client.CommonUtils.Utils): the version JSON converter
// and the phased-rollout bucket.
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Converters;

namespace IxneVia.Client.CommonUtils.Utils
{
    public class MyVersionJsonConverter : VersionConverter
    {
    }

    public static class PartnersHelper
    {
        /// <summary>
        /// The client's rollout bucket for a version: a number from 1 to 100 that the same version always
        /// gives, so a phase of 100 takes in every client and a phase of 0 none.
        /// </summary>
        public static int CalculatePhasedPercent(Version version)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(version.ToString()));
            return (int)(BitConverter.ToUInt32(hash, 0) % 100) + 1;
        }
    }
}
