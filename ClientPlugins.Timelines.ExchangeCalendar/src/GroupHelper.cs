/*
 * Hands out one Group per enum key for each group-creating delegate: the first request makes the
 * group through that delegate and names it after the key, and later requests get the same object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public enum CalendarCategory
{
    Office365
}

public enum CalendarGroup
{
    Timeline
}

/// <summary>
/// One group per key for each group creator, so every activity of one fetch shares it.
/// </summary>
public static class GroupHelper
{
    /// <summary>
    /// Keyed by delegate identity, so a newly made delegate starts with an empty set. An entry goes
    /// away once its delegate is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Func<Group>, Dictionary<Enum, Group>> Groups = new();

    public static Group GetOrCreate(Enum key, Func<Group> createGroup)
    {
        var groups = Groups.GetValue(createGroup, _ => new Dictionary<Enum, Group>());
        lock (groups)
        {
            if (!groups.TryGetValue(key, out var group))
            {
                group = createGroup();
                group.SourceId = key.ToString();
                group.DisplayName = key.ToString();
                group.DisplayKey = group.DisplayName;
                groups[key] = group;
            }
            return group;
        }
    }
}
