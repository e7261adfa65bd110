/*
 * Maps the current setup screen onto a fixed four-step progress bar: Activate, Adapter, Register,
 * then Diagnostic. Project returns one state per step in that order, chosen by where the current
 * screen sits in that list.
 */
using System;
using System.Collections.Generic;

namespace TorraZo.App.Setup;

public static class SetupStepProgress
{
    public static readonly IReadOnlyList<SetupScreenId> VisualOrder = Array.AsReadOnly(new[]
    {
        SetupScreenId.Activate,
        SetupScreenId.Adapter,
        SetupScreenId.Register,
        SetupScreenId.Diagnostic,
    });

    public static IReadOnlyList<SetupStepState> Project(SetupScreenId current)
    {
        int currentVisualIndex = IndexOf(current);
        var states = new SetupStepState[VisualOrder.Count];

        for (var index = 0; index < states.Length; index++)
        {
            // A screen outside the visual order, such as the language picker, marks every step
            // Upcoming. Otherwise, Register (index 2) gives Done, Done, Active, Upcoming.
            states[index] = currentVisualIndex < 0
                ? SetupStepState.Upcoming
                : index < currentVisualIndex
                    ? SetupStepState.Done
                    : index == currentVisualIndex
                        ? SetupStepState.Active
                        : SetupStepState.Upcoming;
        }

        return states;
    }

    private static int IndexOf(SetupScreenId screen)
    {
        for (var index = 0; index < VisualOrder.Count; index++)
        {
            if (VisualOrder[index] == screen)
            {
                return index;
            }
        }

        return -1;
    }
}
