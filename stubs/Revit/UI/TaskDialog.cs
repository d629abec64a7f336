// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004
    }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>Shown dialogs go to RevitStandIn.Dialogs and standard output; a choice takes the next
    /// RevitStandIn.Dialogs.Answers entry, else the default button, else the first one offered.</summary>
    public partial class TaskDialog
    {
        readonly List<TaskDialogResult> _links = new();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>
        /// The link's text is dropped: only its id is kept as a possible answer, and Show never
        /// prints it.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _links.Add((TaskDialogResult)id);

        public TaskDialogResult Show()
        {
            string text = string.IsNullOrEmpty(MainContent) ? MainInstruction : MainInstruction + "\n" + MainContent;
            RevitStandIn.Dialogs.Shown.Add(Title + ": " + text);
            Console.WriteLine("dialog: " + Title + ": " + text?.Replace("\n", "\\n"));
            var offered = _links.Concat(Enum.GetValues<TaskDialogCommonButtons>()
                .Where(b => b != 0 && CommonButtons.HasFlag(b)).Select(b => Enum.Parse<TaskDialogResult>(b.ToString()))).ToList();
            // With no buttons and no links this gives Close without consulting Answers; Revit then
            // shows a dialog with a single Close button.
            if (offered.Count == 0) return TaskDialogResult.Close;
            if (offered.Count > 1 && RevitStandIn.Dialogs.Answers.Count > 0) return RevitStandIn.Dialogs.Answers.Dequeue();
            return DefaultButton != TaskDialogResult.None ? DefaultButton : offered[0];
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.None);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }
}
