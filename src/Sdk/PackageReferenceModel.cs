/*
 * Plain settable model of a package reference holding id, version, selection and optional flags.
 */
using System;

namespace TorroRia.Sdk
{
    public class PackageReferenceModel
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public bool IsSelected { get; set; }

        public bool isOptional { get; set; }
   }
}
