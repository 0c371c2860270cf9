/*
 * Stand-in for the outside upload library norsatec_upload_lib (not served by any registry), written
 * from its callers: it checks an uploaded file's extension and size against the configuration,
 * saves it under destinationFile (as filename, or the uploaded name when none is given) and returns
 * the saved path. Compiled into cadmin_api.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using melvatra.Common.Exceptions;
using Microsoft.AspNetCore.Http;

namespace norsatec_upload_lib
{
    public class UploadConfiguration
    {
        public string destinationFile { get; set; }
        /// <summary>Null or empty accepts every extension.</summary>
        public string[] allowedExtensions { get; set; }
        /// <summary>In bytes; 0 means no limit.</summary>
        public long maxFileSize { get; set; }
        public string filename { get; set; }
    }

    public static class NorsatecUpload
    {
        public static class Service
        {
            public static string doProcess(IFormFile _file, UploadConfiguration _config)
            {
                string filename = string.IsNullOrEmpty(_config.filename) ? Path.GetFileName(_file.FileName) : _config.filename;
                string extension = Path.GetExtension(_file.FileName);

                if (_config.allowedExtensions != null && _config.allowedExtensions.Length > 0
                    && !_config.allowedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                    throw new CustomInternalException(-1, string.Format("L'extension du fichier ({0}) n'est pas autorisée.", extension), new StackTrace().ToString());

                if (_config.maxFileSize > 0 && _file.Length > _config.maxFileSize)
                    throw new CustomInternalException(-1, "Le fichier dépasse la taille autorisée.", new StackTrace().ToString());

                Directory.CreateDirectory(_config.destinationFile);
                string path = Path.Combine(_config.destinationFile, filename);
                using (FileStream stream = new FileStream(path, FileMode.Create))
                {
                    _file.CopyTo(stream);
                }
                return path;
            }
        }
    }
}
