/*
 * Shows a window listing emoji and non-ASCII characters from a fixed static table, narrowed by a
 * category drop-down and a search box, and passes the chosen character's string to a callback
 * supplied by the caller. The constructor fills the category box and runs the first filter. Later
 * filter events, and selections made while Recent is shown, call RefreshFilter, which rebuilds the
 * one observable collection bound to the list. Picking an item calls the callback, then moves the
 * symbol to the front of a static recent list that every window instance shares for the life of
 * the process. Emoji rows look up an embedded PNG through a static cache keyed by symbol.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class SymbolPickerWindow : Window
{
    /// <summary>
    /// Callback from the constructor's caller. It is invoked directly with the selected entry's
    /// Symbol string, so it must not be null.
    /// </summary>
    private readonly Action<string> _insert;
    private static readonly Dictionary<string, ImageSource?> EmojiCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Inserted symbol strings, most recent first, capped at 24 by SymbolList_SelectionChanged. It
    /// never holds duplicates because each insertion first removes any existing copy.
    /// </summary>
    private static readonly List<string> RecentSymbols = [];

    // Single printable ASCII characters (space through tilde) are filtered
    // out at load; everything else is listed.
    private static readonly IReadOnlyList<SymbolEntry> AllEntries =
    new List<SymbolEntry>
    {
        new("😀", "", "Emoji: Smileys & Emotions", "Grinning Face"),
        new("😃", "", "Emoji: Smileys & Emotions", "Smiling Face"),
        new("😄", "", "Emoji: Smileys & Emotions", "Smile"),
        new("😁", "", "Emoji: Smileys & Emotions", "Beaming Smile"),
        new("😆", "", "Emoji: Smileys & Emotions", "Laughing Face"),
        new("😅", "", "Emoji: Smileys & Emotions", "Sweat Smile"),
        new("🤣", "", "Emoji: Smileys & Emotions", "Rolling Laughing"),
        new("😂", "", "Emoji: Smileys & Emotions", "Tears Of Joy"),
        new("🙂", "", "Emoji: Smileys & Emotions", "Slightly Smiling"),
        new("🙃", "", "Emoji: Smileys & Emotions", "Upside Down"),
        new("😉", "", "Emoji: Smileys & Emotions", "Wink"),
        new("😊", "", "Emoji: Smileys & Emotions", "Blush"),
        new("😍", "", "Emoji: Smileys & Emotions", "Heart Eyes"),
        new("🥰", "", "Emoji: Smileys & Emotions", "Smiling Hearts"),
        new("😘", "", "Emoji: Smileys & Emotions", "Kiss"),
        new("😎", "", "Emoji: Smileys & Emotions", "Cool Sunglasses"),
        new("🤔", "", "Emoji: Smileys & Emotions", "Thinking"),
        new("😴", "", "Emoji: Smileys & Emotions", "Sleeping"),
        new("😭", "", "Emoji: Smileys & Emotions", "Loudly Crying"),
        new("😡", "", "Emoji: Smileys & Emotions", "Angry"),
        new("🥳", "", "Emoji: Smileys & Emotions", "Party Face"),
        new("🤯", "", "Emoji: Smileys & Emotions", "Mind Blown"),
        new("😱", "", "Emoji: Smileys & Emotions", "Screaming"),
        new("🙄", "", "Emoji: Smileys & Emotions", "Eye Roll"),
        new("👋", "", "Emoji: People & Gestures", "Waving Hand"),
        new("👍", "", "Emoji: People & Gestures", "Thumbs Up"),
        new("👎", "", "Emoji: People & Gestures", "Thumbs Down"),
        new("👌", "", "Emoji: People & Gestures", "Ok Hand"),
        new("✌\uFE0F", "", "Emoji: People & Gestures", "Victory Peace"),
        new("🤞", "", "Emoji: People & Gestures", "Crossed Fingers"),
        new("👏", "", "Emoji: People & Gestures", "Clapping Hands"),
        new("🙌", "", "Emoji: People & Gestures", "Raised Hands"),
        new("🙏", "", "Emoji: People & Gestures", "Folded Hands"),
        new("💪", "", "Emoji: People & Gestures", "Flexed Muscles"),
        new("🤝", "", "Emoji: People & Gestures", "Handshake"),
        new("🫶", "", "Emoji: People & Gestures", "Heart Hands"),
        new("👀", "", "Emoji: People & Gestures", "Eyes"),
        new("🫡", "", "Emoji: People & Gestures", "Saluting Face"),
        new("🐶", "", "Emoji: Animals & Nature", "Dog"),
        new("🐱", "", "Emoji: Animals & Nature", "Cat"),
        new("🐭", "", "Emoji: Animals & Nature", "Mouse"),
        new("🐹", "", "Emoji: Animals & Nature", "Hamster"),
        new("🦊", "", "Emoji: Animals & Nature", "Fox"),
        new("🐻", "", "Emoji: Animals & Nature", "Bear"),
        new("🐨", "", "Emoji: Animals & Nature", "Koala"),
        new("🐼", "", "Emoji: Animals & Nature", "Panda"),
        new("🐸", "", "Emoji: Animals & Nature", "Frog"),
        new("🦋", "", "Emoji: Animals & Nature", "Butterfly"),
        new("🌸", "", "Emoji: Animals & Nature", "Flower"),
        new("🌹", "", "Emoji: Animals & Nature", "Rose"),
        new("🌳", "", "Emoji: Animals & Nature", "Tree"),
        new("🌈", "", "Emoji: Animals & Nature", "Rainbow"),
        new("☀\uFE0F", "", "Emoji: Animals & Nature", "Sun"),
        new("🌙", "", "Emoji: Animals & Nature", "Moon"),
        new("🍎", "", "Emoji: Food & Drink", "Apple"),
        new("🍕", "", "Emoji: Food & Drink", "Pizza"),
        new("🍔", "", "Emoji: Food & Drink", "Burger"),
        new("🍟", "", "Emoji: Food & Drink", "Fries"),
        new("🍩", "", "Emoji: Food & Drink", "Donut"),
        new("🍫", "", "Emoji: Food & Drink", "Chocolate"),
        new("🍰", "", "Emoji: Food & Drink", "Cake"),
        new("☕", "", "Emoji: Food & Drink", "Coffee"),
        new("🍵", "", "Emoji: Food & Drink", "Tea"),
        new("🍺", "", "Emoji: Food & Drink", "Beer"),
        new("🍷", "", "Emoji: Food & Drink", "Wine"),
        new("⚽", "", "Emoji: Activities", "Soccer"),
        new("🏀", "", "Emoji: Activities", "Basketball"),
        new("🏆", "", "Emoji: Activities", "Trophy"),
        new("🎮", "", "Emoji: Activities", "Video Game"),
        new("🎯", "", "Emoji: Activities", "Bullseye"),
        new("🎲", "", "Emoji: Activities", "Dice"),
        new("🎸", "", "Emoji: Activities", "Guitar"),
        new("🎵", "", "Emoji: Activities", "Music"),
        new("🎉", "", "Emoji: Activities", "Celebration"),
        new("🎁", "", "Emoji: Activities", "Gift"),
        new("🚗", "", "Emoji: Travel & Places", "Car"),
        new("🚕", "", "Emoji: Travel & Places", "Taxi"),
        new("🚌", "", "Emoji: Travel & Places", "Bus"),
        new("🚂", "", "Emoji: Travel & Places", "Train"),
        new("✈\uFE0F", "", "Emoji: Travel & Places", "Airplane"),
        new("🚀", "", "Emoji: Travel & Places", "Rocket"),
        new("🚢", "", "Emoji: Travel & Places", "Ship"),
        new("🏖\uFE0F", "", "Emoji: Travel & Places", "Beach"),
        new("🌍", "", "Emoji: Travel & Places", "Earth"),
        new("🏠", "", "Emoji: Travel & Places", "House"),
        new("💻", "", "Emoji: Objects", "Laptop"),
        new("🖥\uFE0F", "", "Emoji: Objects", "Desktop"),
        new("📱", "", "Emoji: Objects", "Phone"),
        new("⌨\uFE0F", "", "Emoji: Objects", "Keyboard"),
        new("💡", "", "Emoji: Objects", "Light Bulb"),
        new("🔑", "", "Emoji: Objects", "Key"),
        new("🔒", "", "Emoji: Objects", "Lock"),
        new("📌", "", "Emoji: Objects", "Pin"),
        new("📷", "", "Emoji: Objects", "Camera"),
        new("📅", "", "Emoji: Objects", "Calendar"),
        new("📣", "", "Emoji: Objects", "Megaphone"),
        new("❤\uFE0F", "", "Emoji: Symbols & Hearts", "Red Heart"),
        new("🧡", "", "Emoji: Symbols & Hearts", "Orange Heart"),
        new("💛", "", "Emoji: Symbols & Hearts", "Yellow Heart"),
        new("💚", "", "Emoji: Symbols & Hearts", "Green Heart"),
        new("💙", "", "Emoji: Symbols & Hearts", "Blue Heart"),
        new("💜", "", "Emoji: Symbols & Hearts", "Purple Heart"),
        new("💔", "", "Emoji: Symbols & Hearts", "Broken Heart"),
        new("✅", "", "Emoji: Symbols & Hearts", "Check Mark"),
        new("❌", "", "Emoji: Symbols & Hearts", "Cross Mark"),
        new("⚠\uFE0F", "", "Emoji: Symbols & Hearts", "Warning"),
        new("⭐", "", "Emoji: Symbols & Hearts", "Star"),
        new("🔥", "", "Emoji: Symbols & Hearts", "Fire"),
        new("💯", "", "Emoji: Symbols & Hearts", "Hundred"),
        new("✨", "", "Emoji: Symbols & Hearts", "Sparkles"),
        new("🇦🇺", "", "Emoji: Flags", "Australia Flag"),
        new("🇳🇿", "", "Emoji: Flags", "New Zealand Flag"),
        new("🇺🇸", "", "Emoji: Flags", "United States Flag"),
        new("🇬🇧", "", "Emoji: Flags", "United Kingdom Flag"),
        new("🇨🇦", "", "Emoji: Flags", "Canada Flag"),
        new("🇮🇪", "", "Emoji: Flags", "Ireland Flag"),
        new("🇫🇷", "", "Emoji: Flags", "France Flag"),
        new("🇩🇪", "", "Emoji: Flags", "Germany Flag"),
        new("🇯🇵", "", "Emoji: Flags", "Japan Flag"),
        new("🇸🇬", "", "Emoji: Flags", "Singapore Flag"),
        new("☺", "1", "Common", "White Smiling Face"),
        new("☻", "2", "Common", "Black Smiling Face"),
        new("♥", "3", "Common", "Black Heart Suit"),
        new("♦", "4", "Common", "Black Diamond Suit"),
        new("♣", "5", "Common", "Black Club Suit"),
        new("♠", "6", "Common", "Black Spade Suit"),
        new("•", "7", "Symbols", "Bullet"),
        new("◘", "8", "Symbols", "Inverse Bullet"),
        new("○", "9", "Symbols", "White Circle"),
        new("◙", "10", "Symbols", "Inverse White Circle"),
        new("♂", "11", "Common", "Male Sign"),
        new("♀", "12", "Common", "Female Sign"),
        new("♪", "13", "Common", "Eighth Note"),
        new("♫", "14", "Common", "Beamed Eighth Notes"),
        new("☼", "15", "Common", "White Sun With Rays"),
        new("►", "16", "Arrows", "Black Right-Pointing Pointer"),
        new("◄", "17", "Arrows", "Black Left-Pointing Pointer"),
        new("↕", "18", "Arrows", "Up Down Arrow"),
        new("‼", "19", "Symbols", "Double Exclamation Mark"),
        new("¶", "20", "Symbols", "Pilcrow Sign"),
        new("§", "21", "Symbols", "Section Sign"),
        new("▬", "22", "Symbols", "Black Rectangle"),
        new("↨", "23", "Arrows", "Up Down Arrow With Base"),
        new("↑", "24", "Arrows", "Upwards Arrow"),
        new("↓", "25", "Arrows", "Downwards Arrow"),
        new("→", "26", "Arrows", "Rightwards Arrow"),
        new("←", "27", "Arrows", "Leftwards Arrow"),
        new("∟", "28", "Arrows", "Right Angle"),
        new("↔", "29", "Arrows", "Left Right Arrow"),
        new("▲", "30", "Arrows", "Black Up-Pointing Triangle"),
        new("▼", "31", "Arrows", "Black Down-Pointing Triangle"),
        new(" ", "32", "ASCII", "Space"),
        new("!", "33", "ASCII", "Exclamation Mark"),
        new("\"", "34", "ASCII", "Quotation Mark"),
        new("#", "35", "ASCII", "Number Sign"),
        new("$", "36", "Currency", "Dollar Sign"),
        new("%", "37", "Currency", "Percent Sign"),
        new("&", "38", "ASCII", "Ampersand"),
        new("'", "39", "ASCII", "Apostrophe"),
        new("(", "40", "ASCII", "Left Parenthesis"),
        new(")", "41", "ASCII", "Right Parenthesis"),
        new("*", "42", "ASCII", "Asterisk"),
        new("+", "43", "ASCII", "Plus Sign"),
        new(",", "44", "ASCII", "Comma"),
        new("-", "45", "ASCII", "Hyphen-Minus"),
        new(".", "46", "ASCII", "Full Stop"),
        new("/", "47", "ASCII", "Solidus"),
        new("0", "48", "ASCII", "Digit Zero"),
        new("1", "49", "ASCII", "Digit One"),
        new("2", "50", "ASCII", "Digit Two"),
        new("3", "51", "ASCII", "Digit Three"),
        new("4", "52", "ASCII", "Digit Four"),
        new("5", "53", "ASCII", "Digit Five"),
        new("6", "54", "ASCII", "Digit Six"),
        new("7", "55", "ASCII", "Digit Seven"),
        new("8", "56", "ASCII", "Digit Eight"),
        new("9", "57", "ASCII", "Digit Nine"),
        new(":", "58", "ASCII", "Colon"),
        new(";", "59", "ASCII", "Semicolon"),
        new("<", "60", "ASCII", "Less-Than Sign"),
        new("=", "61", "ASCII", "Equals Sign"),
        new(">", "62", "ASCII", "Greater-Than Sign"),
        new("?", "63", "ASCII", "Question Mark"),
        new("@", "64", "ASCII", "Commercial At"),
        new("A", "65", "ASCII", "Latin Capital Letter A"),
        new("B", "66", "ASCII", "Latin Capital Letter B"),
        new("C", "67", "ASCII", "Latin Capital Letter C"),
        new("D", "68", "ASCII", "Latin Capital Letter D"),
        new("E", "69", "ASCII", "Latin Capital Letter E"),
        new("F", "70", "ASCII", "Latin Capital Letter F"),
        new("G", "71", "ASCII", "Latin Capital Letter G"),
        new("H", "72", "ASCII", "Latin Capital Letter H"),
        new("I", "73", "ASCII", "Latin Capital Letter I"),
        new("J", "74", "ASCII", "Latin Capital Letter J"),
        new("K", "75", "ASCII", "Latin Capital Letter K"),
        new("L", "76", "ASCII", "Latin Capital Letter L"),
        new("M", "77", "ASCII", "Latin Capital Letter M"),
        new("N", "78", "ASCII", "Latin Capital Letter N"),
        new("O", "79", "ASCII", "Latin Capital Letter O"),
        new("P", "80", "ASCII", "Latin Capital Letter P"),
        new("Q", "81", "ASCII", "Latin Capital Letter Q"),
        new("R", "82", "ASCII", "Latin Capital Letter R"),
        new("S", "83", "ASCII", "Latin Capital Letter S"),
        new("T", "84", "ASCII", "Latin Capital Letter T"),
        new("U", "85", "ASCII", "Latin Capital Letter U"),
        new("V", "86", "ASCII", "Latin Capital Letter V"),
        new("W", "87", "ASCII", "Latin Capital Letter W"),
        new("X", "88", "ASCII", "Latin Capital Letter X"),
        new("Y", "89", "ASCII", "Latin Capital Letter Y"),
        new("Z", "90", "ASCII", "Latin Capital Letter Z"),
        new("[", "91", "ASCII", "Left Square Bracket"),
        new("\\", "92", "ASCII", "Reverse Solidus"),
        new("]", "93", "ASCII", "Right Square Bracket"),
        new("^", "94", "ASCII", "Circumflex Accent"),
        new("_", "95", "ASCII", "Low Line"),
        new("`", "96", "ASCII", "Grave Accent"),
        new("a", "97", "ASCII", "Latin Small Letter A"),
        new("b", "98", "ASCII", "Latin Small Letter B"),
        new("c", "99", "ASCII", "Latin Small Letter C"),
        new("d", "100", "ASCII", "Latin Small Letter D"),
        new("e", "101", "ASCII", "Latin Small Letter E"),
        new("f", "102", "ASCII", "Latin Small Letter F"),
        new("g", "103", "ASCII", "Latin Small Letter G"),
        new("h", "104", "ASCII", "Latin Small Letter H"),
        new("i", "105", "ASCII", "Latin Small Letter I"),
        new("j", "106", "ASCII", "Latin Small Letter J"),
        new("k", "107", "ASCII", "Latin Small Letter K"),
        new("l", "108", "ASCII", "Latin Small Letter L"),
        new("m", "109", "ASCII", "Latin Small Letter M"),
        new("n", "110", "ASCII", "Latin Small Letter N"),
        new("o", "111", "ASCII", "Latin Small Letter O"),
        new("p", "112", "ASCII", "Latin Small Letter P"),
        new("q", "113", "ASCII", "Latin Small Letter Q"),
        new("r", "114", "ASCII", "Latin Small Letter R"),
        new("s", "115", "ASCII", "Latin Small Letter S"),
        new("t", "116", "ASCII", "Latin Small Letter T"),
        new("u", "117", "ASCII", "Latin Small Letter U"),
        new("v", "118", "ASCII", "Latin Small Letter V"),
        new("w", "119", "ASCII", "Latin Small Letter W"),
        new("x", "120", "ASCII", "Latin Small Letter X"),
        new("y", "121", "ASCII", "Latin Small Letter Y"),
        new("z", "122", "ASCII", "Latin Small Letter Z"),
        new("{", "123", "ASCII", "Left Curly Bracket"),
        new("|", "124", "ASCII", "Vertical Line"),
        new("}", "125", "ASCII", "Right Curly Bracket"),
        new("~", "126", "ASCII", "Tilde"),
        new("⌂", "127", "Symbols", "House"),
        new("Ç", "128", "Letters", "Latin Capital Letter C With Cedilla"),
        new("ü", "129", "Letters", "Latin Small Letter U With Diaeresis"),
        new("é", "130", "Letters", "Latin Small Letter E With Acute"),
        new("â", "131", "Letters", "Latin Small Letter A With Circumflex"),
        new("ä", "132", "Letters", "Latin Small Letter A With Diaeresis"),
        new("à", "133", "Letters", "Latin Small Letter A With Grave"),
        new("å", "134", "Letters", "Latin Small Letter A With Ring Above"),
        new("ç", "135", "Letters", "Latin Small Letter C With Cedilla"),
        new("ê", "136", "Letters", "Latin Small Letter E With Circumflex"),
        new("ë", "137", "Letters", "Latin Small Letter E With Diaeresis"),
        new("è", "138", "Letters", "Latin Small Letter E With Grave"),
        new("ï", "139", "Letters", "Latin Small Letter I With Diaeresis"),
        new("î", "140", "Letters", "Latin Small Letter I With Circumflex"),
        new("ì", "141", "Letters", "Latin Small Letter I With Grave"),
        new("Ä", "142", "Letters", "Latin Capital Letter A With Diaeresis"),
        new("Å", "143", "Letters", "Latin Capital Letter A With Ring Above"),
        new("É", "144", "Letters", "Latin Capital Letter E With Acute"),
        new("æ", "145", "Letters", "Latin Small Letter Ae"),
        new("Æ", "146", "Letters", "Latin Capital Letter Ae"),
        new("ô", "147", "Letters", "Latin Small Letter O With Circumflex"),
        new("ö", "148", "Letters", "Latin Small Letter O With Diaeresis"),
        new("ò", "149", "Letters", "Latin Small Letter O With Grave"),
        new("û", "150", "Letters", "Latin Small Letter U With Circumflex"),
        new("ù", "151", "Letters", "Latin Small Letter U With Grave"),
        new("ÿ", "152", "Letters", "Latin Small Letter Y With Diaeresis"),
        new("Ö", "153", "Letters", "Latin Capital Letter O With Diaeresis"),
        new("Ü", "154", "Letters", "Latin Capital Letter U With Diaeresis"),
        new("¢", "155", "Currency", "Cent Sign"),
        new("£", "156", "Currency", "Pound Sign"),
        new("¥", "157", "Currency", "Yen Sign"),
        new("₧", "158", "Currency", "Peseta Sign"),
        new("ƒ", "159", "Letters", "Latin Small Letter F With Hook"),
        new("á", "160", "Letters", "Latin Small Letter A With Acute"),
        new("í", "161", "Letters", "Latin Small Letter I With Acute"),
        new("ó", "162", "Letters", "Latin Small Letter O With Acute"),
        new("ú", "163", "Letters", "Latin Small Letter U With Acute"),
        new("ñ", "164", "Letters", "Latin Small Letter N With Tilde"),
        new("Ñ", "165", "Letters", "Latin Capital Letter N With Tilde"),
        new("ª", "166", "Letters", "Feminine Ordinal Indicator"),
        new("º", "167", "Letters", "Masculine Ordinal Indicator"),
        new("¿", "168", "Symbols", "Inverted Question Mark"),
        new("⌐", "169", "Symbols", "Reversed Not Sign"),
        new("¬", "170", "Symbols", "Not Sign"),
        new("½", "171", "Math / Greek", "Vulgar Fraction One Half"),
        new("¼", "172", "Math / Greek", "Vulgar Fraction One Quarter"),
        new("¡", "173", "Symbols", "Inverted Exclamation Mark"),
        new("«", "174", "Symbols", "Left-Pointing Double Angle Quotation Mark"),
        new("»", "175", "Symbols", "Right-Pointing Double Angle Quotation Mark"),
        new("░", "176", "Box drawing", "Light Shade"),
        new("▒", "177", "Box drawing", "Medium Shade"),
        new("▓", "178", "Box drawing", "Dark Shade"),
        new("│", "179", "Box drawing", "Box Drawings Light Vertical"),
        new("┤", "180", "Box drawing", "Box Drawings Light Vertical And Left"),
        new("╡", "181", "Box drawing", "Box Drawings Vertical Single And Left Double"),
        new("╢", "182", "Box drawing", "Box Drawings Vertical Double And Left Single"),
        new("╖", "183", "Box drawing", "Box Drawings Down Double And Left Single"),
        new("╕", "184", "Box drawing", "Box Drawings Down Single And Left Double"),
        new("╣", "185", "Box drawing", "Box Drawings Double Vertical And Left"),
        new("║", "186", "Box drawing", "Box Drawings Double Vertical"),
        new("╗", "187", "Box drawing", "Box Drawings Double Down And Left"),
        new("╝", "188", "Box drawing", "Box Drawings Double Up And Left"),
        new("╜", "189", "Box drawing", "Box Drawings Up Double And Left Single"),
        new("╛", "190", "Box drawing", "Box Drawings Up Single And Left Double"),
        new("┐", "191", "Box drawing", "Box Drawings Light Down And Left"),
        new("└", "192", "Box drawing", "Box Drawings Light Up And Right"),
        new("┴", "193", "Box drawing", "Box Drawings Light Up And Horizontal"),
        new("┬", "194", "Box drawing", "Box Drawings Light Down And Horizontal"),
        new("├", "195", "Box drawing", "Box Drawings Light Vertical And Right"),
        new("─", "196", "Box drawing", "Box Drawings Light Horizontal"),
        new("┼", "197", "Box drawing", "Box Drawings Light Vertical And Horizontal"),
        new("╞", "198", "Box drawing", "Box Drawings Vertical Single And Right Double"),
        new("╟", "199", "Box drawing", "Box Drawings Vertical Double And Right Single"),
        new("╚", "200", "Box drawing", "Box Drawings Double Up And Right"),
        new("╔", "201", "Box drawing", "Box Drawings Double Down And Right"),
        new("╩", "202", "Box drawing", "Box Drawings Double Up And Horizontal"),
        new("╦", "203", "Box drawing", "Box Drawings Double Down And Horizontal"),
        new("╠", "204", "Box drawing", "Box Drawings Double Vertical And Right"),
        new("═", "205", "Box drawing", "Box Drawings Double Horizontal"),
        new("╬", "206", "Box drawing", "Box Drawings Double Vertical And Horizontal"),
        new("╧", "207", "Box drawing", "Box Drawings Up Single And Horizontal Double"),
        new("╨", "208", "Box drawing", "Box Drawings Up Double And Horizontal Single"),
        new("╤", "209", "Box drawing", "Box Drawings Down Single And Horizontal Double"),
        new("╥", "210", "Box drawing", "Box Drawings Down Double And Horizontal Single"),
        new("╙", "211", "Box drawing", "Box Drawings Up Double And Right Single"),
        new("╘", "212", "Box drawing", "Box Drawings Up Single And Right Double"),
        new("╒", "213", "Box drawing", "Box Drawings Down Single And Right Double"),
        new("╓", "214", "Box drawing", "Box Drawings Down Double And Right Single"),
        new("╫", "215", "Box drawing", "Box Drawings Vertical Double And Horizontal Single"),
        new("╪", "216", "Box drawing", "Box Drawings Vertical Single And Horizontal Double"),
        new("┘", "217", "Box drawing", "Box Drawings Light Up And Left"),
        new("┌", "218", "Box drawing", "Box Drawings Light Down And Right"),
        new("█", "219", "Box drawing", "Full Block"),
        new("▄", "220", "Box drawing", "Lower Half Block"),
        new("▌", "221", "Box drawing", "Left Half Block"),
        new("▐", "222", "Box drawing", "Right Half Block"),
        new("▀", "223", "Box drawing", "Upper Half Block"),
        new("α", "224", "Math / Greek", "Greek Small Letter Alpha"),
        new("ß", "225", "Math / Greek", "Latin Small Letter Sharp S"),
        new("Γ", "226", "Math / Greek", "Greek Capital Letter Gamma"),
        new("π", "227", "Math / Greek", "Greek Small Letter Pi"),
        new("Σ", "228", "Math / Greek", "Greek Capital Letter Sigma"),
        new("σ", "229", "Math / Greek", "Greek Small Letter Sigma"),
        new("µ", "230", "Math / Greek", "Micro Sign"),
        new("τ", "231", "Math / Greek", "Greek Small Letter Tau"),
        new("Φ", "232", "Math / Greek", "Greek Capital Letter Phi"),
        new("Θ", "233", "Math / Greek", "Greek Capital Letter Theta"),
        new("Ω", "234", "Math / Greek", "Greek Capital Letter Omega"),
        new("δ", "235", "Math / Greek", "Greek Small Letter Delta"),
        new("∞", "236", "Math / Greek", "Infinity"),
        new("φ", "237", "Math / Greek", "Greek Small Letter Phi"),
        new("ε", "238", "Math / Greek", "Greek Small Letter Epsilon"),
        new("∩", "239", "Math / Greek", "Intersection"),
        new("≡", "240", "Math / Greek", "Identical To"),
        new("±", "241", "Math / Greek", "Plus-Minus Sign"),
        new("≥", "242", "Math / Greek", "Greater-Than Or Equal To"),
        new("≤", "243", "Math / Greek", "Less-Than Or Equal To"),
        new("⌠", "244", "Math / Greek", "Top Half Integral"),
        new("⌡", "245", "Math / Greek", "Bottom Half Integral"),
        new("÷", "246", "Math / Greek", "Division Sign"),
        new("≈", "247", "Math / Greek", "Almost Equal To"),
        new("°", "248", "Symbols", "Degree Sign"),
        new("∙", "249", "Symbols", "Bullet Operator"),
        new("·", "250", "Symbols", "Middle Dot"),
        new("√", "251", "Math / Greek", "Square Root"),
        new("ⁿ", "252", "Math / Greek", "Superscript Latin Small Letter N"),
        new("²", "253", "Math / Greek", "Superscript Two"),
        new("■", "254", "Symbols", "Black Square"),
        new("\u00A0", "255", "Symbols", "No-Break Space"),
        new("€", "0128", "Currency", "Euro Sign"),
        new("‚", "0130", "Symbols", "Single Low-9 Quotation Mark"),
        new("ƒ", "0131", "Letters", "Latin Small Letter F With Hook"),
        new("„", "0132", "Symbols", "Double Low-9 Quotation Mark"),
        new("…", "0133", "Symbols", "Horizontal Ellipsis"),
        new("†", "0134", "Symbols", "Dagger"),
        new("‡", "0135", "Symbols", "Double Dagger"),
        new("ˆ", "0136", "Letters", "Modifier Letter Circumflex Accent"),
        new("‰", "0137", "Symbols", "Per Mille Sign"),
        new("Š", "0138", "Letters", "Latin Capital Letter S With Caron"),
        new("‹", "0139", "Symbols", "Single Left-Pointing Angle Quotation Mark"),
        new("Œ", "0140", "Letters", "Latin Capital Ligature Oe"),
        new("Ž", "0142", "Letters", "Latin Capital Letter Z With Caron"),
        new("‘", "0145", "Symbols", "Left Single Quotation Mark"),
        new("’", "0146", "Symbols", "Right Single Quotation Mark"),
        new("“", "0147", "Symbols", "Left Double Quotation Mark"),
        new("”", "0148", "Symbols", "Right Double Quotation Mark"),
        new("•", "0149", "Symbols", "Bullet"),
        new("–", "0150", "Symbols", "En Dash"),
        new("—", "0151", "Symbols", "Em Dash"),
        new("˜", "0152", "Symbols", "Small Tilde"),
        new("™", "0153", "Symbols", "Trade Mark Sign"),
        new("š", "0154", "Letters", "Latin Small Letter S With Caron"),
        new("›", "0155", "Symbols", "Single Right-Pointing Angle Quotation Mark"),
        new("œ", "0156", "Letters", "Latin Small Ligature Oe"),
        new("ž", "0158", "Letters", "Latin Small Letter Z With Caron"),
        new("Ÿ", "0159", "Letters", "Latin Capital Letter Y With Diaeresis"),
        new("\u00A0", "0160", "Symbols", "No-Break Space"),
        new("¡", "0161", "Symbols", "Inverted Exclamation Mark"),
        new("¢", "0162", "Currency", "Cent Sign"),
        new("£", "0163", "Currency", "Pound Sign"),
        new("¤", "0164", "Currency", "Currency Sign"),
        new("¥", "0165", "Currency", "Yen Sign"),
        new("¦", "0166", "Symbols", "Broken Bar"),
        new("§", "0167", "Symbols", "Section Sign"),
        new("¨", "0168", "Symbols", "Diaeresis"),
        new("©", "0169", "Symbols", "Copyright Sign"),
        new("ª", "0170", "Letters", "Feminine Ordinal Indicator"),
        new("«", "0171", "Symbols", "Left-Pointing Double Angle Quotation Mark"),
        new("¬", "0172", "Symbols", "Not Sign"),
        new("\u00AD", "0173", "Symbols", "Soft Hyphen"),
        new("®", "0174", "Symbols", "Registered Sign"),
        new("¯", "0175", "Symbols", "Macron"),
        new("°", "0176", "Symbols", "Degree Sign"),
        new("±", "0177", "Math / Greek", "Plus-Minus Sign"),
        new("²", "0178", "Math / Greek", "Superscript Two"),
        new("³", "0179", "Math / Greek", "Superscript Three"),
        new("´", "0180", "Symbols", "Acute Accent"),
        new("µ", "0181", "Math / Greek", "Micro Sign"),
        new("¶", "0182", "Symbols", "Pilcrow Sign"),
        new("·", "0183", "Symbols", "Middle Dot"),
        new("¸", "0184", "Symbols", "Cedilla"),
        new("¹", "0185", "Math / Greek", "Superscript One"),
        new("º", "0186", "Letters", "Masculine Ordinal Indicator"),
        new("»", "0187", "Symbols", "Right-Pointing Double Angle Quotation Mark"),
        new("¼", "0188", "Math / Greek", "Vulgar Fraction One Quarter"),
        new("½", "0189", "Math / Greek", "Vulgar Fraction One Half"),
        new("¾", "0190", "Math / Greek", "Vulgar Fraction Three Quarters"),
        new("¿", "0191", "Symbols", "Inverted Question Mark"),
        new("À", "0192", "Letters", "Latin Capital Letter A With Grave"),
        new("Á", "0193", "Letters", "Latin Capital Letter A With Acute"),
        new("Â", "0194", "Letters", "Latin Capital Letter A With Circumflex"),
        new("Ã", "0195", "Letters", "Latin Capital Letter A With Tilde"),
        new("Ä", "0196", "Letters", "Latin Capital Letter A With Diaeresis"),
        new("Å", "0197", "Letters", "Latin Capital Letter A With Ring Above"),
        new("Æ", "0198", "Letters", "Latin Capital Letter Ae"),
        new("Ç", "0199", "Letters", "Latin Capital Letter C With Cedilla"),
        new("È", "0200", "Letters", "Latin Capital Letter E With Grave"),
        new("É", "0201", "Letters", "Latin Capital Letter E With Acute"),
        new("Ê", "0202", "Letters", "Latin Capital Letter E With Circumflex"),
        new("Ë", "0203", "Letters", "Latin Capital Letter E With Diaeresis"),
        new("Ì", "0204", "Letters", "Latin Capital Letter I With Grave"),
        new("Í", "0205", "Letters", "Latin Capital Letter I With Acute"),
        new("Î", "0206", "Letters", "Latin Capital Letter I With Circumflex"),
        new("Ï", "0207", "Letters", "Latin Capital Letter I With Diaeresis"),
        new("Ð", "0208", "Letters", "Latin Capital Letter Eth"),
        new("Ñ", "0209", "Letters", "Latin Capital Letter N With Tilde"),
        new("Ò", "0210", "Letters", "Latin Capital Letter O With Grave"),
        new("Ó", "0211", "Letters", "Latin Capital Letter O With Acute"),
        new("Ô", "0212", "Letters", "Latin Capital Letter O With Circumflex"),
        new("Õ", "0213", "Letters", "Latin Capital Letter O With Tilde"),
        new("Ö", "0214", "Letters", "Latin Capital Letter O With Diaeresis"),
        new("×", "0215", "Symbols", "Multiplication Sign"),
        new("Ø", "0216", "Letters", "Latin Capital Letter O With Stroke"),
        new("Ù", "0217", "Letters", "Latin Capital Letter U With Grave"),
        new("Ú", "0218", "Letters", "Latin Capital Letter U With Acute"),
        new("Û", "0219", "Letters", "Latin Capital Letter U With Circumflex"),
        new("Ü", "0220", "Letters", "Latin Capital Letter U With Diaeresis"),
        new("Ý", "0221", "Letters", "Latin Capital Letter Y With Acute"),
        new("Þ", "0222", "Letters", "Latin Capital Letter Thorn"),
        new("ß", "0223", "Math / Greek", "Latin Small Letter Sharp S"),
        new("à", "0224", "Letters", "Latin Small Letter A With Grave"),
        new("á", "0225", "Letters", "Latin Small Letter A With Acute"),
        new("â", "0226", "Letters", "Latin Small Letter A With Circumflex"),
        new("ã", "0227", "Letters", "Latin Small Letter A With Tilde"),
        new("ä", "0228", "Letters", "Latin Small Letter A With Diaeresis"),
        new("å", "0229", "Letters", "Latin Small Letter A With Ring Above"),
        new("æ", "0230", "Letters", "Latin Small Letter Ae"),
        new("ç", "0231", "Letters", "Latin Small Letter C With Cedilla"),
        new("è", "0232", "Letters", "Latin Small Letter E With Grave"),
        new("é", "0233", "Letters", "Latin Small Letter E With Acute"),
        new("ê", "0234", "Letters", "Latin Small Letter E With Circumflex"),
        new("ë", "0235", "Letters", "Latin Small Letter E With Diaeresis"),
        new("ì", "0236", "Letters", "Latin Small Letter I With Grave"),
        new("í", "0237", "Letters", "Latin Small Letter I With Acute"),
        new("î", "0238", "Letters", "Latin Small Letter I With Circumflex"),
        new("ï", "0239", "Letters", "Latin Small Letter I With Diaeresis"),
        new("ð", "0240", "Letters", "Latin Small Letter Eth"),
        new("ñ", "0241", "Letters", "Latin Small Letter N With Tilde"),
        new("ò", "0242", "Letters", "Latin Small Letter O With Grave"),
        new("ó", "0243", "Letters", "Latin Small Letter O With Acute"),
        new("ô", "0244", "Letters", "Latin Small Letter O With Circumflex"),
        new("õ", "0245", "Letters", "Latin Small Letter O With Tilde"),
        new("ö", "0246", "Letters", "Latin Small Letter O With Diaeresis"),
        new("÷", "0247", "Math / Greek", "Division Sign"),
        new("ø", "0248", "Letters", "Latin Small Letter O With Stroke"),
        new("ù", "0249", "Letters", "Latin Small Letter U With Grave"),
        new("ú", "0250", "Letters", "Latin Small Letter U With Acute"),
        new("û", "0251", "Letters", "Latin Small Letter U With Circumflex"),
        new("ü", "0252", "Letters", "Latin Small Letter U With Diaeresis"),
        new("ý", "0253", "Letters", "Latin Small Letter Y With Acute"),
        new("þ", "0254", "Letters", "Latin Small Letter Thorn"),
        new("ÿ", "0255", "Letters", "Latin Small Letter Y With Diaeresis")
    }
        .Where(static entry => entry.Symbol.Length != 1 || entry.Symbol[0] < ' ' || entry.Symbol[0] > '~')
        .ToList();

    /// <summary>
    /// The single collection handed to SymbolList as ItemsSource. RefreshFilter clears and refills
    /// it in place, so the list follows through change notifications and ItemsSource never needs to
    /// be reassigned.
    /// </summary>
    private readonly ObservableCollection<SymbolEntry> _visible = [];

    /// <summary>
    /// Nothing is inserted during construction; the callback runs only when the user later selects
    /// an entry.
    /// </summary>
    public SymbolPickerWindow(Action<string> insert)
    {
        // Must run before any named control such as SymbolList, CategoryBox or SearchBox is
        // touched, because InitializeComponent is what assigns those fields.
        InitializeComponent();
        // Hands this window to WindowPlacementService under the key "SymbolPicker"; what that
        // service does with it is decided in that class.
        WindowPlacementService.Attach(this, "SymbolPicker");
        // Stored for SymbolList_SelectionChanged, which is the only place that calls it.
        _insert = insert;
        // Bound once here and left empty until the RefreshFilter call at the end of the
        // constructor fills it.
        SymbolList.ItemsSource = _visible;

        // "All" and "Recent" are pseudo-categories placed first and recognised by name in
        // RefreshFilter. "Recent" is also checked in SymbolList_SelectionChanged, so renaming
        // either string here needs matching changes there.
        CategoryBox.Items.Add("All");
        CategoryBox.Items.Add("Recent");
        // Real categories are the distinct Category values of the already-filtered AllEntries,
        // sorted by the default string comparer. Every "ASCII" entry, and the "$" and "%" entries,
        // is a single character from space to tilde, so all of them are dropped before this point
        // and no "ASCII" category appears in the box.
        foreach (var category in AllEntries.Select(static x => x.Category)
                                           .Distinct()
                                           .OrderBy(static x => x))
        {
            CategoryBox.Items.Add(category);
        }
        // Must equal one of the Category strings exactly. RefreshFilter treats a null or
        // non-string selected item as "All".
        CategoryBox.SelectedItem = "Emoji: Smileys & Emotions";

        // Builds the first list explicitly, because FilterChanged ignores events until the window
        // has loaded, including any raised by the selection just made above.
        RefreshFilter();
        // Moves keyboard focus to the search box once the window is shown, so typing filters at
        // once.
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// Event handler that re-runs the filter after filter input changes. It accepts any sender and
    /// ignores the event arguments.
    /// </summary>
    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        // Before Loaded, the constructor is still populating controls and makes its own
        // RefreshFilter call, so events raised during that time are skipped.
        if (!IsLoaded)
        {
            return;
        }

        // Recomputes the whole list from scratch; no state from the previous filter is reused.
        RefreshFilter();
    }

    /// <summary>
    /// Rebuilds _visible from AllEntries in three steps: pick the source by category, narrow it by
    /// the search text, then copy the result into the bound collection and update the count label.
    /// The LINQ query is lazy and is only evaluated by the copy loop, after _visible has been
    /// cleared.
    /// </summary>
    private void RefreshFilter()
    {
        // The null-conditional chain yields an empty search when the box or its text is null.
        // Trimming makes a search of only spaces count as empty, so it filters nothing.
        var search = SearchBox?.Text?.Trim() ?? string.Empty;
        // The "as string" cast turns a missing or non-string selection into null, and that case
        // falls back to "All".
        var category = CategoryBox?.SelectedItem as string ?? "All";

        // "All" keeps this unfiltered source; the branches below either replace it or narrow it.
        IEnumerable<SymbolEntry> filtered = AllEntries;

        // "Recent" does not select by category. It rebuilds the list from RecentSymbols and keeps
        // that list's most-recent-first order, not table order.
        if (category == "Recent")
        {
            // Each recent symbol maps to the first AllEntries item with that symbol, so a
            // character listed twice appears only as its first entry. Picking "•" from the Alt
            // 0149 row later shows it in Recent as the Alt 7 row. OfType<SymbolEntry> drops the
            // nulls that FirstOrDefault returns for any symbol with no matching entry.
            filtered = RecentSymbols
                .Select(symbol => AllEntries.FirstOrDefault(x => x.Symbol == symbol))
                .OfType<SymbolEntry>();
        }
        else if (category != "All")
        {
            // Exact, case-sensitive match on the category string chosen in the box.
            filtered = filtered.Where(x => x.Category == category);
        }

        // Search runs after the category step, so it narrows within Recent or the chosen category
        // rather than across the whole table.
        if (search.Length > 0)
        {
            // An entry matches when the text occurs anywhere, ignoring case, in its symbol, alt
            // code, category or name. Alt codes match as substrings, so "13" finds Alt 13, Alt 130
            // and Alt 0130 among others, and "emoji" matches every emoji through its category.
            filtered = filtered.Where(x =>
                x.Symbol.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.AltCode.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Category.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Name.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Clearing and refilling raises one change notification per call and leaves the list empty
        // when nothing matches.
        _visible.Clear();
        foreach (var entry in filtered)
        {
            // Entries are added in the query's order: table order, or recency order for Recent.
            _visible.Add(entry);
        }

        // The count label is singular only for exactly one match: 1 gives "1 character", while 0
        // and 3 give "0 characters" and "3 characters".
        ResultCount.Text = $"{_visible.Count} character{(_visible.Count == 1 ? string.Empty : "s")}";
    }

    /// <summary>
    /// Selection acts as a click. A newly selected entry is inserted at once, recorded as recent,
    /// and then deselected so the list is ready for the next pick.
    /// </summary>
    private void SymbolList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection is cleared, which includes the re-entrant call triggered
        // by setting SelectedItem to null below.
        if (SymbolList.SelectedItem is not SymbolEntry entry)
        {
            return;
        }

        // Inserts the exact Symbol string. For emoji this can be several UTF-16 code units, such
        // as a surrogate pair or a trailing U+FE0F.
        _insert(entry.Symbol);

        // Removing and then inserting at index 0 moves an existing symbol to the front without
        // duplicating it. From [A, B, C], picking B gives [B, A, C], and picking a new D gives [D,
        // A, B, C].
        RecentSymbols.Remove(entry.Symbol);
        RecentSymbols.Insert(0, entry.Symbol);
        // The list grows by at most one per pick, so dropping a single item keeps it at 24. A 25th
        // distinct symbol pushes out the oldest.
        if (RecentSymbols.Count > 24)
        {
            // Index Count - 1 is the least recently used symbol.
            RecentSymbols.RemoveAt(RecentSymbols.Count - 1);
        }

        // Clearing the selection lets the same entry be picked again, since reselecting an item
        // that is already selected raises no SelectionChanged. This re-enters the handler, which
        // then returns at the type check.
        SymbolList.SelectedItem = null;

        // Only the Recent view depends on the order just changed, so other views are left
        // untouched and keep their scroll position.
        if (CategoryBox.SelectedItem as string == "Recent")
        {
            RefreshFilter();
        }
    }

    /// <summary>
    /// Returns an embedded PNG for an emoji entry, or null. Non-emoji categories return null at
    /// once without touching the cache. Emoji results, hits and misses alike, are cached by symbol,
    /// so the property getters that call this on every access look up resources only once per
    /// symbol.
    /// </summary>
    private static ImageSource? ResolveEmojiImage(string symbol, string category)
    {
        // Ordinal prefix test, the same test SymbolEntry uses to choose its emoji labels.
        if (!category.StartsWith("Emoji:", StringComparison.Ordinal))
        {
            return null;
        }

        // A cached null is a remembered miss and is returned as is, skipping the resource lookups.
        if (EmojiCache.TryGetValue(symbol, out var cached))
        {
            return cached;
        }

        // Emoji PNGs are named after their codepoint sequence in lower-case
        // hex, joined by '-' (e.g. U+1F600 → "1f600.png").
        var codepoints = symbol.EnumerateRunes().Select(r => r.Value).ToArray();
        var primary = string.Join("-", codepoints.Select(cp => cp.ToString("x")));
        var stripped = string.Join("-", codepoints.Where(cp => cp != 0xFE0F && cp != 0xFE0E)
                                                  .Select(cp => cp.ToString("x")));

        // Try the full sequence first, then the form without variation
        // selectors.
        foreach (var key in new[] { primary, stripped }.Distinct())
        {
            // A key that fails in any way moves the loop on to the next key instead of propagating
            // out of a property getter.
            try
            {
                // Pack URI for a resource under Assets/Emoji in the application assembly, named by
                // the current key.
                var uri = new Uri($"pack://application:,,,/Assets/Emoji/{key}.png", UriKind.Absolute);
                // A null stream means there is no resource under this key, so the next key is
                // tried without building a bitmap.
                if (Application.GetResourceStream(uri) is null)
                {
                    // Skipping here also skips caching, so a hit on the stripped key can still
                    // follow.
                    continue;
                }
                // BeginInit and EndInit bracket the property settings, and the image is loaded at
                // EndInit.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                // OnLoad reads the whole image during EndInit, so a decode failure surfaces inside
                // this try and the bitmap keeps no link to its source afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread, which suits a
                // static cache shared by every window.
                bitmap.Freeze();
                // Cached under the original symbol, not the key, so later calls skip the codepoint
                // work entirely.
                EmojiCache[symbol] = bitmap;
                // Returning on the first hit means a PNG named by the full sequence wins over the
                // stripped name.
                return bitmap;
            }
            catch (Exception)
            {
                // Missing or unreadable resource: try the next key.
            }
        }
        // Every key was absent or failed, so null is stored to record the miss for this symbol.
        EmojiCache[symbol] = null;
        // Null makes GlyphVisibility show the text glyph instead.
        return null;
    }

    /// <summary>
    /// One row of the table: the text to insert, an alt-code label that is empty for emoji, a
    /// category, and a display name. The same character can appear in two rows with different alt
    /// codes, for example "•" as 7 and 0149.
    /// </summary>
    private sealed record SymbolEntry(string Symbol, string AltCode, string Category, string Name)
    {
        /// <summary>
        /// Emoji show their name in the label slot because their alt code is empty. Other rows
        /// read, for example, "Alt 0149".
        /// </summary>
        public string AltLabel => Category.StartsWith("Emoji:", StringComparison.Ordinal)
            ? Name
            : $"Alt {AltCode}";

        /// <summary>
        /// For emoji, the slice from index 6 drops the six characters of "Emoji:" and puts the rest
        /// of the category in brackets. Other rows read, for example, "Bullet — Alt 7".
        /// </summary>
        public string Tooltip => Category.StartsWith("Emoji:", StringComparison.Ordinal)
            ? $"{Name} ({Category[6..]})"
            : $"{Name} — Alt {AltCode}";

        // Resolved on access; results are kept in EmojiCache.
        public ImageSource? EmojiImage => ResolveEmojiImage(Symbol, Category);

        /// <summary>
        /// Calls EmojiImage again, which costs only a cache lookup for emoji after the first
        /// access. It is Collapsed when an image exists and Visible for non-emoji and for emoji
        /// with no PNG, so the text glyph shows only when no image is available.
        /// </summary>
        public Visibility GlyphVisibility => EmojiImage is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Handler that closes the window on demand.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The recent list and emoji cache are static, so they survive this close and are reused by
        // the next window opened.
        Close();
    }
}
