namespace Lorledor.Work;

// Stand-ins for the program's hidden string tables. The text behind each id is not recovered here:
// every lookup returns a placeholder built from the table's name and the id alone, never empty,
// so the code that reads them runs.

/// <summary>The main hidden string table.</summary>
public static class Module
{
    public static string ʘ(int id) => "ʘ" + id;
    public static string Text(int id) => "Text" + id;
    public static string Ț(int id, int key) => "Ț" + id + "." + key;
    public const string CloseRunningPrefix = "Module.CloseRunningPrefix";
    public const string CloseRunningSuffix = "Module.CloseRunningSuffix";
    public const string CommandPrefix = "Module.CommandPrefix";
    public const string CountOf = "Module.CountOf";
    public const string CountPrefix = "Module.CountPrefix";
    public const string CountSuffix = "Module.CountSuffix";
    public const string ExpandedKey = "Module.ExpandedKey";
    public const string MainTabPrefix = "Module.MainTabPrefix";
    public const string RibbonMinimizedKey = "Module.RibbonMinimizedKey";
    public const string RibbonMinimizedValue = "Module.RibbonMinimizedValue";
    public const string RibbonTabKey = "Module.RibbonTabKey";
    public const string SearchKey = "Module.SearchKey";
    public const string SidebarHiddenKey = "Module.SidebarHiddenKey";
    public const string SoftwareName = "Module.SoftwareName";
    public const string Title = "Module.Title";
    public const string TreeScrollKey = "Module.TreeScrollKey";
    public const string TreeTopKey = "Module.TreeTopKey";
    public const string WindowPlaceKey = "Module.WindowPlaceKey";
}

/// <summary>Hidden strings of the remote-control self-test, joined at compile time.</summary>
public static class Concatenator
{
    public const string S74 = "S74";
    public const string S111 = "S111";
    public const string S173 = "S173";
    public const string S397 = "S397";
    public const string S553 = "S553";
    public const string S633 = "S633";
    public const string S759 = "S759";
    public const string S787 = "S787";
    public const string S793 = "S793";
    public const string S1022 = "S1022";
    public const string S1308 = "S1308";
    public const string S1526 = "S1526";
    public const string S1761 = "S1761";
    public const string S1774 = "S1774";
    public const string S2016 = "S2016";
    public const string S2017 = "S2017";
    public const string S2336 = "S2336";
    public const string S2337 = "S2337";
    public const string S2398 = "S2398";
    public const string S2399 = "S2399";
    public const string S2422 = "S2422";
    public const string S2425 = "S2425";
    public const string S2454 = "S2454";
    public const string S3020 = "S3020";
    public const string S3034 = "S3034";
    public const string S3035 = "S3035";
    public const string S3036 = "S3036";
    public const string S3037 = "S3037";
    public const string S3056 = "S3056";
    public const string S3057 = "S3057";
    public const string S3059 = "S3059";
    public const string S3061 = "S3061";
    public const string S3062 = "S3062";
    public const string S3063 = "S3063";
    public const string S3066 = "S3066";
    public const string S3067 = "S3067";
    public const string S3068 = "S3068";
    public const string S3069 = "S3069";
    public const string S3070 = "S3070";
    public const string S3071 = "S3071";
    public const string S3072 = "S3072";
    public const string S3073 = "S3073";
    public const string S3074 = "S3074";
    public const string S3075 = "S3075";
    public const string S3076 = "S3076";
    public const string S3077 = "S3077";
    public const string S3078 = "S3078";
    public const string S3079 = "S3079";
    public const string S3080 = "S3080";
    public const string S3081 = "S3081";
    public const string S3082 = "S3082";
    public const string S3083 = "S3083";
    public const string S3084 = "S3084";
    public const string S3085 = "S3085";
    public const string S3086 = "S3086";
    public const string S3087 = "S3087";
    public const string S3088 = "S3088";
    public const string S3089 = "S3089";
    public const string S3090 = "S3090";
    public const string S3091 = "S3091";
    public const string S3092 = "S3092";
    public const string S3093 = "S3093";
    public const string S3094 = "S3094";
    public const string S3095 = "S3095";
    public const string S3096 = "S3096";
    public const string S3097 = "S3097";
    public const string S3098 = "S3098";
    public const string S3099 = "S3099";
    public const string S3100 = "S3100";
    public const string S3101 = "S3101";
    public const string S3102 = "S3102";
    public const string S3103 = "S3103";
    public const string S3104 = "S3104";
    public const string S3105 = "S3105";
    public const string S3106 = "S3106";
    public const string S3107 = "S3107";
    public const string S3109 = "S3109";
    public const string S3110 = "S3110";
    public const string S3111 = "S3111";
    public const string S3112 = "S3112";
    public const string S3113 = "S3113";
}

/// <summary>Hidden strings of the permission self-test.</summary>
public static class Sym
{
    public static string Text(int id) => "Sym" + id;
}

/// <summary>Hidden strings of the background self-test.</summary>
public static class Strings
{
    public static string Get(int id) => "Strings" + id;
}

/// <summary>Hidden strings of the file page and drafts.</summary>
public static class PageText
{
    public static string Rule(int id) => "Rule" + id;
}

/// <summary>Hidden strings of the plan self-test.</summary>
public static class Labels
{
    public const string AnsweredRecorded = "Labels.AnsweredRecorded";
    public const string CardStripFolded = "Labels.CardStripFolded";
    public const string CardsBack = "Labels.CardsBack";
    public const string Checks = "Labels.Checks";
    public const string Given = "Labels.Given";
    public const string ModeHome = "Labels.ModeHome";
    public const string OneDoneTwoWorkingThird = "Labels.OneDoneTwoWorkingThird";
    public const string PickRules = "Labels.PickRules";
    public const string Plan = "Labels.Plan";
    public const string PlanArrived = "Labels.PlanArrived";
    public const string PlanNamesT1 = "Labels.PlanNamesT1";
    public const string PlanRespondedRule = "Labels.PlanRespondedRule";
    public const string RecapNamesConclusion = "Labels.RecapNamesConclusion";
    public const string RecordingArea = "Labels.RecordingArea";
    public const string StripIs = "Labels.StripIs";
    public const string T1 = "Labels.T1";
    public const string T2 = "Labels.T2";
    public const string TabLabelTimer = "Labels.TabLabelTimer";
    public const string Tasks = "Labels.Tasks";
    public const string TestGatePresented = "Labels.TestGatePresented";
    public const string TestGreenWhenChecked = "Labels.TestGreenWhenChecked";
    public const string TestNoticeSaysChecks = "Labels.TestNoticeSaysChecks";
    public const string TestOpenNote = "Labels.TestOpenNote";
    public const string TestPlanPanel = "Labels.TestPlanPanel";
    public const string TestPlanText = "Labels.TestPlanText";
    public const string TestPrompt = "Labels.TestPrompt";
    public const string TestRecap = "Labels.TestRecap";
    public const string TestRecapAsk = "Labels.TestRecapAsk";
    public const string TestShown = "Labels.TestShown";
    public const string TestThread = "Labels.TestThread";
    public const string WorkerAware = "Labels.WorkerAware";
}
