/*
 * Resolves texture file paths for a Rhino document and caches alpha-channel checks, so one
 * instance serves one lookup session. TryFindFile first tries a rooted path as given. It then
 * tries a relative path joined to the document's folder, and finally searches that folder
 * recursively for the bare file name. Each probe result is cached under a case-insensitive key, so
 * repeated lookups reach the file system once. FindEmbeddedFile reduces a path to its file name
 * and runs the same chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Eltador.Base;
using Eltador.Cad.Materials;
using Eltador.FileSystem;
using Eltador.Rhino.Plugin.FileSystem;

using Rhino;

namespace Eltador.Rhino.Plugin.Materials
{
    public class FileFinderSession : IFileFinderSession
    {
        private readonly string _projectDirectory;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IAlphaMaskDetector _alphaMaskDetector;
        private readonly ILogger _logger;
        /// <summary>
        /// Negative results are cached too, so a file created after its first probe stays reported
        /// as missing for this session.
        /// </summary>
        private readonly Dictionary<string, bool> _pathExistsCache = new(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Maps a bare file name to the first match from the recursive search, or to null when none
        /// was found; the null entry prevents repeated scans.
        /// </summary>
        private readonly Dictionary<string, string> _documentDirectorySearchPatternLookupCache = new(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<string, bool> _alphaCache = new(StringComparer.InvariantCultureIgnoreCase);

        public FileFinderSession(
            IFileSystemProvider fileSystemProvider,
            IAlphaMaskDetector alphaMaskDetector,
            RhinoDoc doc,
            ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _alphaMaskDetector = alphaMaskDetector;
            _logger = logger;

            // A document that was never saved has no path, which leaves _projectDirectory null and
            // disables the relative and search steps in TryFindFile.
            if (!string.IsNullOrEmpty(doc?.Path))
            {
                _projectDirectory = Path.GetDirectoryName(doc.Path);
            }
        }

        public bool TryFindFile(ref string filePath)
        {
            try
            {
                var pathIsRooted = Path.IsPathRooted(filePath);
                // A rooted path that is missing still falls through to the search by file name,
                // e.g. C:\old\wood.png can resolve to a wood.png anywhere under the document
                // folder.
                if (pathIsRooted && FilePathExists(filePath))
                {
                    return true;
                }

                if (_projectDirectory != null)
                {
                    if (!pathIsRooted)
                    {
                        var relativeToProjectFilepath = Path.Combine(_projectDirectory, filePath);
                        if (FilePathExists(relativeToProjectFilepath))
                        {
                            filePath = relativeToProjectFilepath;
                            return true;
                        }
                    }

                    // Runs for rooted and relative inputs alike and matches on the file name only,
                    // ignoring any folders in the input.
                    if (TryFindFileInDocumentDirectoryByEnumeration(ref filePath))
                    {
                        return true;
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // filePath is reassigned only on success, so after a logged exception the caller
                // keeps its original input and sees false.
                _logger.LogException(e);
            }
            catch (ArgumentException e)
            {
                _logger.LogException(e);
            }

            return false;
        }

        private bool FilePathExists(string filePath)
        {
            if (!_pathExistsCache.TryGetValue(filePath, out var exists))
            {
                exists = _fileSystemProvider.Exists(filePath);

                _pathExistsCache[filePath] = exists;
            }

            return exists;
        }

        public string FindEmbeddedFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return filePath;
            }

            // The stored folder of the embedded file is dropped; a miss returns the original path
            // unchanged.
            var fileName = Path.GetFileName(filePath);
            if (TryFindFile(ref fileName))
            {
                return fileName;
            }

            return filePath;
        }

        public bool HasAlphaChannel(string filePath)
        {
            // Each distinct path is checked by the detector once per session.
            if (!_alphaCache.TryGetValue(filePath, out var hasTransparentPart))
            {
                hasTransparentPart = _alphaMaskDetector.HasAlphaChannel(filePath);
                _alphaCache[filePath] = hasTransparentPart;
            }

            return hasTransparentPart;
        }

        public bool HasAlphaChannel(TextureSource texture)
        {
            if (texture == null)
            {
                return false;
            }

            if (texture is FilepathTextureSource filepathTextureSource)
            {
                return HasAlphaChannel(filepathTextureSource.Filepath);
            }

            // Null counts as having no alpha, but any texture source other than a file-path one
            // throws.
            throw new ArgumentOutOfRangeException(nameof(texture));
        }

        private bool TryFindFileInDocumentDirectoryByEnumeration(ref string filePath)
        {
            var fileNameWithExtension = Path.GetFileName(filePath);

            if (_documentDirectorySearchPatternLookupCache.TryGetValue(fileNameWithExtension, out var cachedFilePath))
            {
                if (cachedFilePath != null)
                {
                    filePath = cachedFilePath;
                    return true;
                }

                return false;
            }

            // The first enumerated match wins, so with duplicates in several subfolders the result
            // depends on enumeration order.
            var resolvedFilepath = _fileSystemProvider.EnumerateFiles(_projectDirectory, fileNameWithExtension, SearchOption.AllDirectories).FirstOrDefault();
            if (resolvedFilepath != null)
            {
                _documentDirectorySearchPatternLookupCache[fileNameWithExtension] = resolvedFilepath;
                filePath = resolvedFilepath;
                return true;
            }

            _documentDirectorySearchPatternLookupCache[fileNameWithExtension] = null;

            return false;
        }
    }
}
