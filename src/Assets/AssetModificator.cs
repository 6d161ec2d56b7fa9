/*
 * Runs a batch of asset create, delete and modify operations against a Rhino document through an
 * AssetRepository and collects failures per operation index instead of stopping at the first one.
 * Callers queue operations and may first run ValidateTransformations to reject oversized scales.
 * Execute then skips any index that already has an error, runs the rest in order, reports a
 * running count of finished operations to the progress sink, and returns the errors grouped by
 * index. Validation and execution share one error list, so validation indices must match positions
 * in the queued operation list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad.Assets;
using Eltador.Cad.FlatWorld;
using GlmSharp;
using Rhino;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Assets
{
    public class AssetModificator
    {
        /// <summary>
        /// Upper bound on the length of each basis column of a transformation, that is, on its
        /// scale along each axis. A uniform scale of 2e7 gives columns of length 2e7, so it is
        /// rejected.
        /// </summary>
        private const double MaxScale = 1e7;

        private readonly IProgress<int> _progress;
        private readonly AssetRepository _assetRepository;

        private readonly List<(int, Exception)> _errors = new List<(int, Exception)>();
        private readonly List<ICadAssetOperation> _operations = new List<ICadAssetOperation>();
        private int _numFinished;

        public AssetModificator(RhinoDoc document, IAssetDefinitionCache assetDefinitionCache,
            IProgress<int> progress, FlatWorldContext worldContext)
        {
            _progress = progress;
            _assetRepository = new AssetRepository(document, assetDefinitionCache, worldContext);
        }

        public void AddOperations(ICadAssetOperation[] operations)
        {
            _operations.AddRange(operations);
        }

        public Dictionary<int, List<Exception>> Execute()
        {
            var ix = 0;
            while (ix < _operations.Count)
            {
                var operation = _operations[ix];

                try
                {
                    // An index that already failed validation is not run, but it still counts
                    // toward progress through the finally block.
                    if (_errors.All(t => t.Item1 != ix))
                    {
                        switch (operation)
                        {
                            case CreateOperation o:
                                _assetRepository.Execute(o);
                                break;
                            case DeleteOperation o:
                                _assetRepository.Execute(o);
                                break;
                            case ModifyOperation o:
                                _assetRepository.Execute(o);
                                break;
                            default:
                                throw new ArgumentException($"Invalid operation type {operation.GetType().FullName}");
                        }
                    }
                }
                catch (Exception e)
                {
                    _errors.Add((ix, e));
                }
                finally
                {
                    ReportProgressOfFinishedOperation();
                }

                ix++;
            }

            // Example: two errors at index 1 and one at index 4 give {1: [e1, e2], 4: [e3]}. An
            // empty dictionary means every operation succeeded.
            return _errors.GroupBy(x => x.Item1)
                          .ToDictionary(g => g.Key, g => g.Select(x => x.Item2).ToList());
        }

        public void ValidateTransformations(ICadAssetOperation[] operations)
        {
            for (var i = 0; i < operations.Length; i++)
            {
                var operation = operations[i];
                var validationPass = operation switch
                {
                    ModifyOperation o => Validate(o.Transformation),
                    CreateOperation o => Validate(o.Transformation),
                    _ => true
                };

                if (!validationPass)
                {
                    _errors.Add((i, new InvalidOperationException($"Requested scale exceeds the CADs scale factor limit of {MaxScale}\"")));
                }
            }
        }

        private void ReportProgressOfFinishedOperation()
        {
            // The count includes skipped and failed operations, so it ends at the number of queued
            // operations.
            var finished = ++_numFinished;
            _progress?.Report(finished);
        }

        private static bool Validate(dmat4 transformation)
        {
            return transformation.Column0.xyz.Length <= MaxScale &&
                   transformation.Column1.xyz.Length <= MaxScale &&
                   transformation.Column2.xyz.Length <= MaxScale;
        }
    }
}
