/*
 * Maps the four special help topic indexes, 100 to 103, onto a display title and a set of English
 * text pages held in static arrays. A caller checks an index with IsSpecial, then passes the same
 * index to Title and Pages. Those two methods use the same chain of comparisons, so a title always
 * arrives with its own pages. Replaces works on topic names rather than indexes and says whether a
 * concept topic takes the place of a list entry with the same name. The pages are constant
 * strings, and nothing in this class computes the turns, gold or ratios they quote, so a rule
 * change elsewhere needs a matching edit to the text.
 */
namespace Civ_1_5_Remastered.Core.UI.Help
{
    /// <summary>
    /// Extra HELP categories of the Civilopedia ("back to the roots"): Diplomacy, War,
    /// Automation and City Rules document the Remastered rules (ruler audiences, vendettas,
    /// reparations, corruption, sentries, automated settlers and production queues).
    /// They are special topics (100-103).
    /// </summary>
    public static class CivilopediaConcepts
    {
        /// <summary>
        /// The range is inclusive: 100, 101, 102 and 103 pass, while 99 and 104 fail. Title and
        /// Pages test only 101, 102 and 103 and send every other index to Diplomacy, including 100,
        /// 0 and 500. This makes IsSpecial the only guard that keeps an ordinary topic from being
        /// shown as a concept. For example, Title(100) and Title(7) both return "Diplomacy", but
        /// only IsSpecial(7) is false. Replaces compares names ordinally and ignores case, so "war"
        /// and "WAR" match, and a null name gives false. "City Rules" is not among its names, so
        /// that topic never replaces a list entry.
        /// </summary>
        public static bool IsSpecial(ushort index) => index >= 100 && index <= 103;

        /// <summary>Display title of a concept topic.</summary>
        public static string Title(ushort index) =>
            index == 101 ? "War"
            : index == 102 ? "Automation"
            : index == 103 ? "City Rules"
            : "Diplomacy";

        /// <summary>English text pages shown for a concept topic.</summary>
        public static string[] Pages(ushort index) =>
            index == 101 ? WarPages
            : index == 102 ? AutomationPages
            : index == 103 ? CityRulesPages
            : DiplomacyPages;

        /// <summary>True when the topic replaces a factual help screen of the list.</summary>
        public static bool Replaces(string name) =>
            string.Equals(name, "Diplomacy", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "War", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Automation", System.StringComparison.OrdinalIgnoreCase);

        #region Text (English)

        /// <summary>
        /// The Diplomacy topic has eight pages and is returned for index 100 and for any index that
        /// does not match 101 to 103. Literals joined with + form a single page. "\n" starts a new
        /// line within that page, and a separate "\n" piece leaves a blank line. Pages returns this
        /// array itself rather than a copy, so a caller that writes to an element changes the text
        /// for every later call. The attitude, vendetta and reparation figures on these pages are
        /// display text only and are not read by any code here.
        /// </summary>
        private static readonly string[] DiplomacyPages =
{
"Every civilization remembers how you treated it. Its attitude is never shown as a number, but the WAR ADVISOR (F12) estimates it as Friendly, Neutral, Wary, Hostile or Vengeful. Press 1-6 there for the reasons and the forecast of the next audience, then C for every condition with its value; with an embassy press T to talk to their ruler at once (once per turn).",
"A ruler audience happens when your units meet theirs (at most once every 16 turns) or when your Diplomat visits their city. An embassy (Diplomat: Establish Embassy) reveals their treaties, vendettas and secret plans to break the peace.",
"ATTITUDE starts from the character of the leader (aggressive leaders are worse) and changes with:\n" +
"+1 or +2 for each strong rival they are at war with,\n" +
"-1 if your army is weaker than theirs,\n" +
"-2 while they hold a VENDETTA against you,\n" +
"+1 after 32 turns of peace, +2 after 60 turns.\n" +
"\n" +
"When their attitude is good they drop their demands. Some wonders remove hostility completely. A ruler is never hostile when your army is more than three times stronger.",
"HOSTILITY comes from armies facing each other on a shared continent, from nuclear weapons, from a Vendetta, or from envy: after turn 200 every ruler resents the world leader who has no nuclear weapons. A hostile ruler asks you to join a war against a common enemy, then demands TRIBUTE (up to 1000 gold, more on harder levels, double under a Vendetta) or an advance. Refusing means war.\n" +
"\n" +
"Your troops near their cities scare them into paying for peace.",
"GETTING GOLD AND SCIENCE:\n" +
"Exchange: offered when you know at least as many advances as they do and nobody is hostile.\n" +
"Peace gifts: when your troops threaten their cities, refuse their peace offer and they offer an advance, gold or, with one city left, everything. Impossible as a Republic or Democracy: the Senate signs.\n" +
"Tribute under peace: once per 16 turns (not as Republic or Democracy). Without troops near them it only provokes war.",
"THE PEACE COUNTER of a pair of civilizations grows in steps of 4 turns (War Advisor). Long peace builds trust: +1 attitude after 32 turns, +2 after 60. It also eases envy of the leader: after 32 turns a good mood outweighs it, after 60 it is gone.\n" +
"\n" +
"A treaty protects you for at least 16 turns. A ruler drops a plan to break it when your army is 1.5x stronger (unless he holds a Vendetta). Any war resets the counter.",
"VENDETTA: attacking a civilization you have a treaty with, or inciting revolt in its cities, causes a 48 turn Vendetta; repeat offences add more (up to 60 turns). Accepting an alliance against a third civilization gives it a 24 turn Vendetta. Rebels of a civil war start with 60 turns.\n" +
"\n" +
"While it lasts: double tribute, hostility unless you are three times stronger, no peace gifts, and treaties tend to be broken.",
"ENDING A VENDETTA:\n" +
"- it fades 4 turns for every 4 turns of peace without fighting (half as fast in a war without battles),\n" +
"- a new government (revolution, lost capital) forgets it at once,\n" +
"- paying tribute halves it,\n" +
"- REPARATIONS, asked by their emissary: 100 gold per 4 turns left, times 67% (Chieftain) up to 200% (Emperor), 300 to 3000 gold. Or your best advance plus half the gold. Expensive on purpose: sneak attacks must not pay."
        };

        /// <summary>
        /// The Automation topic, index 102, has seven pages. Replaces matches it by the name
        /// "Automation", so it stands in for a list entry of that name. The keys, menu labels and
        /// mode names quoted here (Q, QUE, A, Orders: Automate Settlers) must match the city and
        /// unit screens by hand, since nothing links these strings to those screens. The "- " lines
        /// inside the second page are line breaks within one page, not separate pages, so adding a
        /// mode means extending that one concatenated string.
        /// </summary>
        private static readonly string[] AutomationPages =
{
"PRODUCTION QUEUE: in the city screen press Q or the QUE button (between CHANGE and BUY, green while the queue is not empty) to plan up to five items that will be built after the current one. When the city finishes something it starts the next item of the queue without asking. Items that can no longer be built (an improvement already present, a wonder finished elsewhere) are skipped. Remove an item by choosing it in the queue menu.",
"AUTOMATED SETTLERS: give Settlers the order A (or Orders: Automate Settlers); they show an A on their icon. Choose a mode:\n" +
"- Build roads only: roads on desert, plains and grassland around our cities.\n" +
"- Improve everything: irrigation, mines and roads; a mine may replace irrigation and the other way round.\n" +
"- Improve, keep existing work: never destroys an irrigation or a mine.\n" +
"- Clean up pollution.\n" +
"- Connect cities: roads, then railroads once known.",
"JUNGLE AND SWAMP: improving Settlers drain them into grassland. Jungle with gems is first turned into forest, so the bonus becomes game. Swamp with oil keeps its bonus and only gets a road.",
"GOTO: units now take the fastest route over the whole map: railroads are almost free and never left without need, roads cost a third of a move, other tiles their terrain cost. Among equally fast routes the shortest and straightest one wins. Enemy units and foreign cities are avoided, unexplored land counts as one move. A Trireme only sails next to known land; with no such route its GoTo stops.",
"ORDER OF WORK when improving: grassland with a shield first, then plains, then grassland without a shield; on these tiles the road comes first, then irrigation. Mines on hills and other work follow. Pollution is always cleaned first.",
"AREA: after the mode you choose where the Settlers work: around all our cities, or only around the nearest city (in Connect mode: the road from that city to its nearest neighbour). A Settler standing on grassland, plains, desert or a river (with Bridge Building) without a road builds the road first, it is quick there.",
"Automated Settlers pick the most useful tile nearby, walk there and work until it is done, then look for the next job. Pollution is cleaned first. Two automated Settlers never choose the same tile. When there is nothing left to do they report it and wait for orders. Selecting the unit yourself (click its stack) cancels the automation. Automation and queues are saved with the game in a .EXT file."
        };

        /// <summary>
        /// The City Rules topic, index 103, has three pages. Its first page uses "\n\n" inside one
        /// literal to separate two paragraphs, instead of a separate "\n" piece as the other arrays
        /// do. Because Replaces has no "City Rules" name, this topic never replaces a list entry
        /// and is offered only through its special index. The corruption formula quoted on the
        /// first page is text; dividing by 80 plus 20 per government level is not done in this
        /// class.
        /// </summary>
        private static readonly string[] CityRulesPages =
{
"CORRUPTION grows with the distance from the Palace: trade x distance x 3, divided by 80 + 20 per government level. Communism counts every city at distance 10, Democracy has none.\n\nREMASTERED COURTHOUSE: it removes three quarters of the corruption (in the original only half), so distant cities and colonies are worth governing. The Palace city still halves it.",
"CIVIL DISORDER WARNING: when you end your turn, the game checks every city as it would be at the start of the next turn. If some would riot, it lists them and offers:\n" +
"- Assign entertainers: the least productive workers become entertainers until the city is calm,\n" +
"- End turn anyway,\n" +
"- Back to the map, to fix them yourself; the turn then waits for your End of Turn key.",
"SENTRIES: in the original game a sentried unit woke up only when an enemy moved next to it. Now, at the start of your turn, every sentried unit with a unit of a civilization you are not at peace with (or barbarians) next to it wakes up, also inside cities. Land units sleeping aboard a ship at sea keep sleeping."
        };

        /// <summary>
        /// The War topic, index 101, has seven pages. The second page ends by pointing to "the next
        /// page" for five numbered changes, which is the third element. Reordering or inserting
        /// elements between them therefore breaks that reference. The third page also says "see
        /// Diplomacy" for the 48 turn Vendetta, so the two arrays must quote the same figures. The
        /// last page uses "- " lines inside a single string, like the Automation settler modes.
        /// </summary>
        private static readonly string[] WarPages =
{
"WAR starts with an attack, refused demands or a cancelled treaty. Attacking a civilization you have a treaty with is a SNEAK ATTACK: the game first tells you how long the Vendetta will last and what the reparations will cost. In a Republic or Democracy the SENATE consents only when they hold a Vendetta against you or your embassy has exposed their plan to break the peace; then it also lets you refuse their peace offer.",
"OLD RULES: a single sneak attack left a permanent Vendetta that only a change of their government removed. Every later audience made them hostile again, and even after signing peace they secretly planned to break it, with a 1 in 3 chance each turn. One attack meant endless war.\n" +
"\n" +
"REMASTERED RULES fix this in five ways, described on the next page.",
"1. A Vendetta expires (48 turns, see Diplomacy).\n" +
"2. Reparations buy forgiveness, at a high price.\n" +
"3. A treaty lasts at least 16 turns, plans to break it are dropped when you are much stronger, and paying or signing in an audience never starts such a plan.\n" +
"4. The War Advisor (F12) shows peace length, attitude, Vendetta, reparations and, with an embassy, their war plans.\n" +
"5. The peace counter rewards long peace with better attitude.",
"STACKS: in the original game a stack outside a city or fortress died completely when its defender lost. Now, on land, only the defender dies; every other unit of the stack loses 2 hit points and only units that cannot take it die. Healthy veterans and elite units survive. Stacks at sea (ships and their cargo) still sink together.",
"COMPUTER EXPANSION: computer settlers found cities on the best free site nearby, at least 5 tiles from any other city (4 on a small island). From Prince up the computer builds settlers first until it has 10 (Prince), 16 (King) or 24 (Emperor) cities, more or less by leader. When its land is full, a harbour builds a Trireme, Sail or Transport that carries settlers to free islands.",
"COMPUTER WARS: computer civilizations make peace when they meet unless one of them is much stronger on a shared continent or has nuclear weapons. Republics and Democracies never start wars, and some ancient wonders keep their owner out of computer wars. A war fades when the two sides lose contact for 16 turns. Their own Vendettas against each other block new treaties until they expire.",
"ADVICE:\n" +
"- keep a strong army: nobody stays hostile when you are three times stronger,\n" +
"- station defenders near their border cities to make them pay for peace,\n" +
"- build embassies to see who plans a war,\n" +
"- think twice before joining an alliance: the enemy will hold a Vendetta,\n" +
"- if you must strike first, have the reparations ready or take their capital."
        };

        #endregion
    }
}
