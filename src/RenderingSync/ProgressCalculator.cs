/*
 * Maps export progress to an integer percentage over one combined count of objects, materials and
 * extra operations. One constructor counts objects and materials from a document, and the other
 * counts only operations, so each instance tracks a single kind of step.
 */
using global::Rhino;
using System;
using System.Linq;

namespace Eltador.Rhino.Plugin.RenderingSync;

public class ProgressCalculator
{
    private readonly int _objectCount;

    private readonly int _materialCount;

    private readonly int _operationCount;

    private int _currentOperationCount;

    public ProgressCalculator(RhinoDoc doc)
    {
        _operationCount = 0;
        // Deleted objects and instance definition geometry are left out of the count.
        _objectCount = doc.Objects
            .AllObjectsSince(0)
            .Where(x => !x.IsDeleted && !x.IsInstanceDefinitionGeometry)
            .ToList()
            .Count;

        _materialCount = doc.RenderMaterials.Count;
    }

    public ProgressCalculator(int operationCount)
    {
        _operationCount = operationCount;
        _objectCount = 0;
        _materialCount = 0;
    }

    public int CalculateProgressAndIncrementOperations()
    {
        // Returns the progress before this operation, then advances. With 4 operations, calls
        // return 0, 25, 50, 75 and then 100 from the fifth call on.
        int percentage = CalculateTotalProgress(_objectCount + Math.Min(_currentOperationCount, _operationCount));
        ++_currentOperationCount;
        return percentage;
    }

    public int CalculateProgressInObjectsStep(int numFinishedObjects)
        => CalculateTotalProgress(Math.Min(numFinishedObjects, _objectCount));

    public int CalculateProgressInMaterialsStep(int numFinishedMaterials)
        => CalculateTotalProgress(_objectCount + Math.Min(numFinishedMaterials, _materialCount));

    private int CalculateTotalProgress(int numFinished)
    {
        int numTotal = _operationCount + _objectCount + _materialCount;
        if (numTotal == 0)
        {
            return 100;
        }

        // Integer division rounds down; for 10 objects and 5 materials, 3 finished materials give
        // 1300 / 15 = 86.
        return numFinished * 100 / numTotal;
    }
}
