using Fentevo.FentevoLib.Definitions;

namespace PelmeRia.Definitions
{
    /// <summary>
    /// A holiday date.
    /// </summary>
    public class PelmeRiaHoliday
    {
        public DateTime Date { get; set; }
    }

    /// <summary>
    /// The macro run, and the record level, for an event.
    /// </summary>
    public class PelmeRiaEventMacro
    {
        public int EventId { get; set; }
        public int RecordLevel { get; set; }
        public int MacroId { get; set; }
    }

    /// <summary>
    /// A V7 macro: outputs, input conditions and timers started by an event.
    /// </summary>
    public class PelmeRiaMacro
    {
        public int EventId { get; set; }
        public int EventReader { get; set; }
        /// <summary>Output times; 65533-65535 are special values sent as they are.</summary>
        public int Output0 { get; set; }
        public int Output1 { get; set; }
        public int Output2 { get; set; }
        public int Output3 { get; set; }
        public int Input0Macro { get; set; }
        public int Input0Condition { get; set; }
        public int Input1Macro { get; set; }
        public int Input1Condition { get; set; }
        public int Input2Macro { get; set; }
        public int Input2Condition { get; set; }
        public int Input3Macro { get; set; }
        public int Input3Condition { get; set; }
        public int Input4Macro { get; set; }
        public int Input4Condition { get; set; }
        public int Input5Macro { get; set; }
        public int Input5Condition { get; set; }
        public int Input6Macro { get; set; }
        public int Input6Condition { get; set; }
        public int Input7Macro { get; set; }
        public int Input7Condition { get; set; }
        public int Time0Duration { get; set; }
        public int Time0Macro { get; set; }
        public int Time1Duration { get; set; }
        public int Time1Macro { get; set; }
        public int Time2Duration { get; set; }
        public int Time2Macro { get; set; }
        public int Time3Duration { get; set; }
        public int Time3Macro { get; set; }
        public int Reader1 { get; set; }
        public int Reader2 { get; set; }
        public int Reader3 { get; set; }
        public int Reader4 { get; set; }
    }

    /// <summary>
    /// A smart macro of a V9 controller.
    /// </summary>
    public class PelmeRiaMacro2
    {
    }

    /// <summary>
    /// Smart-house routines.
    /// </summary>
    public class PelmeRiaSmartRoutines
    {
    }

    /// <summary>
    /// A change of one field of a smart macro.
    /// </summary>
    public class ChangeMacro2Options
    {
        public int Macro2Id { get; set; }
        public ChangeMacro2Fields fieldToChange { get; set; }
        public int SliderValue { get; set; }
        public int SwitchDelay { get; set; }
        public int ExecuteDelay { get; set; }
        public int SwitchDelaySecond { get; set; }
        public int ExecuteDelaySecond { get; set; }
    }
}
