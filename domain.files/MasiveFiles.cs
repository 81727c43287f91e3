/*
 * Files wait in _files until SaveFiles copies each into this instance's folder under its queue
 * index, and ProcessFiles reads them back by that same index, so SaveFiles must run first on the
 * same queue.
 */
using data.sql.v1;
using data.sql.v1.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace domain.files
{
    /// <summary>
    /// Queues files under the tokens given: SaveFiles writes them to a working folder,
    /// ProcessFiles stores them all in W_ARCHIVO in one transaction, CleanFiles removes the folder
    /// and the queue. Failures are listed in _ErrProcessFiles.
    /// </summary>
    public class MasiveFiles
    {
        private readonly List<FileResult> _files = new List<FileResult>();
        /// <summary>
        /// Fixed once per instance, so every call on one MasiveFiles uses the same folder.
        /// </summary>
        private readonly string _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());

        public List<string> _ErrProcessFiles { get; } = new List<string>();

        public void AddFile(byte[] content, string name, string token)
        {
            _files.Add(new FileResult() { token = token, name = name, content = content });
        }

        public bool SaveFiles()
        {
            Directory.CreateDirectory(_folder);
            for (int i = 0; i < _files.Count; i++)
            {
                try
                {
                    // Named by index, not by file name, so two files with the same name don't
                    // overwrite each other.
                    File.WriteAllBytes(Path.Combine(_folder, i.ToString()), _files[i].content);
                }
                catch (Exception ex)
                {
                    _ErrProcessFiles.Add($"[{_files[i].name}] {ex.Message}");
                }
            }
            // Nothing clears the error list, so an error from any earlier call also makes this
            // false.
            return _ErrProcessFiles.Count == 0;
        }

        public bool ProcessFiles()
        {
            var helper = new DataHelper();
            for (int i = 0; i < _files.Count; i++)
            {
                // A file that SaveFiles didn't write makes ReadAllBytes throw out of this method
                // instead of being listed.
                var file = new FileResult() { token = _files[i].token, name = _files[i].name, content = File.ReadAllBytes(Path.Combine(_folder, i.ToString())) };
                helper.dBRequests.Add(ServiceFiles.Request(file, "W_ARCHIVO", "", "MasiveFiles"));
            }
            helper.Execute(new DataConfig.Server("SRVSQL_FILE"));
            _ErrProcessFiles.AddRange(helper.Errors);
            return helper.Errors.Count == 0;
        }

        public void CleanFiles()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            _files.Clear();
        }
    }
}
