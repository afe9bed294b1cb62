/*
 * Keeps an ordered list of template instances, ignoring any add the list already contains. It
 * flattens the visible instances into one element list whose layer order follows each instance's
 * list position.
 */
using System;
using System.Collections.Generic;
using SelreNia.Models;

namespace SelreNia.Services;

public class CompositionMixer
{
    public List<TemplateInstance> Instances { get; } = new();

    public void AddInstance(TemplateInstance instance)
    {
        if (!Instances.Contains(instance))
            Instances.Add(instance);
    }

    public void RemoveInstance(TemplateInstance instance)
    {
        Instances.Remove(instance);
    }

    public void MoveInstance(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= Instances.Count) return;
        if (toIndex < 0 || toIndex >= Instances.Count) return;
        var item = Instances[fromIndex];
        Instances.RemoveAt(fromIndex);
        // The insert happens in the list after the removal, so moving index 0 to 2 in A, B, C
        // gives B, C, A.
        Instances.Insert(toIndex, item);
    }

    public List<VisualElement> GetCombinedElements()
    {
        var result = new List<VisualElement>();
        for (int i = 0; i < Instances.Count; i++)
        {
            var inst = Instances[i];
            if (inst.IsVisible)
            {
                foreach (var elem in inst.Elements)
                {
                    // This writes into the instance's own elements. Hidden instances still take up
                    // an index, so if the first instance is hidden, the second instance's elements
                    // get layer 1.
                    elem.LayerOrder = i;
                }
                result.AddRange(inst.Elements);
            }
        }
        return result;
    }
}
