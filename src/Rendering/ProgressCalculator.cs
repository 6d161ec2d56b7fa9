/*
 * Turns counts of finished objects, materials or operations into a whole-number percentage of one
 * shared total. The document constructor counts objects and render materials and sets no
 * operations. The other constructor counts only operations. Operation and material progress are
 * both placed after all objects.
 */
using Rhino;
using System;
using System.Linq;

namespace Eltador.Rhino.Plugin.Rendering;

/// <summary>
/// This class calculates the progress state percentage given the current steps and targets.
/// </summary>
public class ProgressCalculator
{
    #region Public Constructors

    public ProgressCalculator(RhinoDoc doc)
    {
        _operationCount = 0;

        var objects = doc.Objects.AllObjectsSince(0u);
        // Deleted objects and geometry belonging to block definitions are left out of the object
        // count.
        _objectCount = objects.Where(x => !x.IsDeleted && x.IsInstanceDefinitionGeometry == false).ToList().Count;
        _materialCount = doc.RenderMaterials.Count;
    }

    public ProgressCalculator(int operationCount)
    {
        _operationCount = operationCount;
        _objectCount = 0;
        _materialCount = 0;
    }

    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// Calculates the total progress state percentage including the operations steps at the beginning.
    /// Should be used when processing the operations steps.
    /// </summary>
    public int CalculateProgressAndIncrementOperations()
    {
        // With four operations and nothing else, successive calls return 0, 25, 50, 75 and then
        // 100. The clamp keeps every later call at 100.
        var percentage = CalculateTotalProgress(_objectCount + Math.Min(_currentOperationCount, _operationCount));
        _currentOperationCount++;
        return percentage;
    }

    /// <summary>
    /// Calculates the progress state percentage considering only on the object according to the number of finished objects
    /// </summary>
    /// <param name="numFinishedObjects"> Number of total finished objects </param>
    public int CalculateProgressInObjectsStep(int numFinishedObjects)
    {
        return CalculateTotalProgress(Math.Min(numFinishedObjects, _objectCount));
    }

    /// <summary>
    /// Calculates the progress state percentage considering only on the materials according to the number of finished materials
    /// </summary>
    /// <param name="numFinishedMaterials"> Number of total finished materials </param>
    public int CalculateProgressInMaterialsStep(int numFinishedMaterials)
    {
        // With 10 objects and 5 materials, 2 finished materials give (10 + 2) * 100 / 15 = 80.
        return CalculateTotalProgress(_objectCount + Math.Min(numFinishedMaterials, _materialCount));
    }

    #endregion Public Methods

    #region Private Methods

    private int CalculateTotalProgress(int numFinished)
    {
        var total = _operationCount + _objectCount + _materialCount;
        // With nothing to count there is nothing left to do.
        if (total == 0)
        {
            return 100;
        }

        // Integer division rounds down, so 1 finished item out of 3 gives 33.
        return (numFinished * 100) / total;
    }

    #endregion Private Methods

    #region Private Fields

    private readonly int _objectCount;
    private readonly int _materialCount;
    private readonly int _operationCount;
    private int _currentOperationCount;

    #endregion Private Fields
}
