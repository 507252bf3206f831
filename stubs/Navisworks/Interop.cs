// Stand-in for the Navisworks API (Navisworks is not on these machines): the TimeLiner
// simulation player. It keeps a state and a simulation time; nothing is animated.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Timeliner;

namespace Autodesk.Navisworks.Api.Interop
{
    public enum LcTlSimulationState { Stopped, Playing, Paused, PlayingReverse }

    public class LcTlSimulationHelper
    {
        private bool guiActive;
        private LcTlSimulationState state;
        private DateTime? time;

        public static LcTlSimulationHelper Instance { get; } = new LcTlSimulationHelper();

        public bool IsGUIActive() => guiActive;
        public void SetGUIActive(bool active) => guiActive = active;

        public void Play() => state = LcTlSimulationState.Playing;
        public void Pause() => state = LcTlSimulationState.Paused;
        public void Stop() => state = LcTlSimulationState.Stopped;
        public void ReversePlay() => state = LcTlSimulationState.PlayingReverse;
        public void Wind() => time = GetEndTime();
        public void ReverseWind() => time = GetStartTime();
        public void Step() => time = GetSimulationTime().AddDays(1);
        public void ReverseStep() => time = GetSimulationTime().AddDays(-1);

        public LcTlSimulationState GetSimulationState() => state;

        /// <summary>The time set last, or the start until one is set.</summary>
        public DateTime GetSimulationTime() => time ?? GetStartTime();
        public void SetSimulationTime(DateTime value) => time = value;

        /// <summary>The earliest planned start of the active document's tasks; MinValue when none has one.</summary>
        public DateTime GetStartTime() => PlannedDates(t => t.PlannedStartDate).DefaultIfEmpty(DateTime.MinValue).Min();

        /// <summary>The latest planned end of the active document's tasks; MinValue when none has one.</summary>
        public DateTime GetEndTime() => PlannedDates(t => t.PlannedEndDate).DefaultIfEmpty(DateTime.MinValue).Max();

        private static IEnumerable<DateTime> PlannedDates(Func<TimelinerTask, DateTime?> date) =>
            AllTasks(Application.ActiveDocument?.Timeliner.Tasks ?? Enumerable.Empty<SavedItem>())
                .Select(date).Where(d => d.HasValue).Select(d => d.Value);

        private static IEnumerable<TimelinerTask> AllTasks(IEnumerable<SavedItem> items) =>
            items.OfType<TimelinerTask>().SelectMany(t => new[] { t }.Concat(AllTasks(t.Children)));
    }
}
