/*
 * Gives the program's texts an id-based lookup: the numbered accessors of every class here end in
 * Module.ʘ, and the named texts are compile-time constants. Module.ʘ puts one fixed character
 * before the id, and Ț joins an id and a key. A named constant holds its class name, a dot and its
 * own member name, while Concatenator's constants hold the ʘ prefix and the number in their names.
 * No table, cache or shared state is involved, so calls can come in any order and from any thread.
 */
namespace Lorledor.Work;

// Stand-ins for the program's hidden string tables. The text behind each id is not recovered here:
// the numbered accessors read one table, so each gives the placeholder built from the id alone ("ʘ" and the id),
// never empty, and the same id reads the same whichever accessor the code calls.

/// <summary>The main hidden string table.</summary>
public static class Module
{
    /// <summary>
    /// Builds a fresh string on each call, the character ʘ followed by the id's digits, so 74 gives
    /// ʘ74 and the result is never empty.
    /// </summary>
    public static string ʘ(int id) => "ʘ" + id;
    /// <summary>
    /// Forwards to ʘ, so Text(74) and ʘ(74) are equal strings.
    /// </summary>
    public static string Text(int id) => ʘ(id);
    /// <summary>
    /// Keeps both numbers, so Ț(5, 2) gives Ț5.2. It never calls ʘ, so its results start with Ț and
    /// can never equal one of ʘ's.
    /// </summary>
    public static string Ț(int id, int key) => "Ț" + id + "." + key;
    /// <summary>
    /// Each constant here holds its class name, a dot and its own member name, so CountOf holds
    /// Module.CountOf and no two constants of this class share a value.
    /// </summary>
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
    /// <summary>
    /// Each value is ʘ followed by the number in the member's name, the same string Module.ʘ
    /// returns for that number: S74 equals Module.ʘ(74). The numbers rise but skip some, as 3108
    /// between S3107 and S3109, so only the listed ids have a constant.
    /// </summary>
    public const string S74 = "ʘ74";
    public const string S111 = "ʘ111";
    public const string S173 = "ʘ173";
    public const string S397 = "ʘ397";
    public const string S553 = "ʘ553";
    public const string S633 = "ʘ633";
    public const string S759 = "ʘ759";
    public const string S787 = "ʘ787";
    public const string S793 = "ʘ793";
    public const string S1022 = "ʘ1022";
    public const string S1308 = "ʘ1308";
    public const string S1526 = "ʘ1526";
    public const string S1761 = "ʘ1761";
    public const string S1774 = "ʘ1774";
    public const string S2016 = "ʘ2016";
    public const string S2017 = "ʘ2017";
    public const string S2336 = "ʘ2336";
    public const string S2337 = "ʘ2337";
    public const string S2398 = "ʘ2398";
    public const string S2399 = "ʘ2399";
    public const string S2422 = "ʘ2422";
    public const string S2425 = "ʘ2425";
    public const string S2454 = "ʘ2454";
    public const string S3020 = "ʘ3020";
    public const string S3034 = "ʘ3034";
    public const string S3035 = "ʘ3035";
    public const string S3036 = "ʘ3036";
    public const string S3037 = "ʘ3037";
    public const string S3056 = "ʘ3056";
    public const string S3057 = "ʘ3057";
    public const string S3059 = "ʘ3059";
    public const string S3061 = "ʘ3061";
    public const string S3062 = "ʘ3062";
    public const string S3063 = "ʘ3063";
    public const string S3066 = "ʘ3066";
    public const string S3067 = "ʘ3067";
    public const string S3068 = "ʘ3068";
    public const string S3069 = "ʘ3069";
    public const string S3070 = "ʘ3070";
    public const string S3071 = "ʘ3071";
    public const string S3072 = "ʘ3072";
    public const string S3073 = "ʘ3073";
    public const string S3074 = "ʘ3074";
    public const string S3075 = "ʘ3075";
    public const string S3076 = "ʘ3076";
    public const string S3077 = "ʘ3077";
    public const string S3078 = "ʘ3078";
    public const string S3079 = "ʘ3079";
    public const string S3080 = "ʘ3080";
    public const string S3081 = "ʘ3081";
    public const string S3082 = "ʘ3082";
    public const string S3083 = "ʘ3083";
    public const string S3084 = "ʘ3084";
    public const string S3085 = "ʘ3085";
    public const string S3086 = "ʘ3086";
    public const string S3087 = "ʘ3087";
    public const string S3088 = "ʘ3088";
    public const string S3089 = "ʘ3089";
    public const string S3090 = "ʘ3090";
    public const string S3091 = "ʘ3091";
    public const string S3092 = "ʘ3092";
    public const string S3093 = "ʘ3093";
    public const string S3094 = "ʘ3094";
    public const string S3095 = "ʘ3095";
    public const string S3096 = "ʘ3096";
    public const string S3097 = "ʘ3097";
    public const string S3098 = "ʘ3098";
    public const string S3099 = "ʘ3099";
    public const string S3100 = "ʘ3100";
    public const string S3101 = "ʘ3101";
    public const string S3102 = "ʘ3102";
    public const string S3103 = "ʘ3103";
    public const string S3104 = "ʘ3104";
    public const string S3105 = "ʘ3105";
    public const string S3106 = "ʘ3106";
    public const string S3107 = "ʘ3107";
    public const string S3109 = "ʘ3109";
    public const string S3110 = "ʘ3110";
    public const string S3111 = "ʘ3111";
    public const string S3112 = "ʘ3112";
    public const string S3113 = "ʘ3113";
}

/// <summary>Hidden strings of the permission self-test.</summary>
public static class Sym
{
    /// <summary>
    /// Passes the id through unchanged, so Sym.Text(111) equals Concatenator.S111.
    /// </summary>
    public static string Text(int id) => Module.ʘ(id);
}

/// <summary>Hidden strings of the background self-test.</summary>
public static class Strings
{
    /// <summary>
    /// Also a plain forward, so Strings.Get(3020) equals Concatenator.S3020.
    /// </summary>
    public static string Get(int id) => Module.ʘ(id);
}

/// <summary>Hidden strings of the file page and drafts.</summary>
public static class PageText
{
    /// <summary>
    /// Another plain forward, so Rule(0) gives ʘ0.
    /// </summary>
    public static string Rule(int id) => Module.ʘ(id);
}

/// <summary>Hidden strings of the plan self-test.</summary>
public static class Labels
{
    /// <summary>
    /// Values follow Module's pattern of class name, dot and member name, so Labels.T1 holds
    /// Labels.T1 and no value here can equal a Module constant.
    /// </summary>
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
