using System;

namespace CommandMessenger
{
    public partial class AsciiOutputCommand
    {
        public override void AddArgument<T>(T arg)
        {
            // Numbers go out in the culture AsciiInputCommand reads them with, so 1.5 is "1.5"
            // whatever the system locale.
            _arguments.Add(Convert.ToString(arg, Globals.GlobalCulture));
        }
    }
}
