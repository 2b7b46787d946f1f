/*
 * Holds a long list of static delegate slots and the instance methods that each read or change one
 * setting on an immutable Settings value. The settings they cover sit in the Dash, Reference,
 * Fuel, Widgets and Look sections. Each getter returns a single property from one nested section.
 * Each setter returns a new Settings built with with-expressions, passing section changes through
 * WithDash, WithReference or WithFuel, so a caller must keep the returned value rather than expect
 * its argument to change. Numeric setters take a double and convert it to the stored type, and
 * formatters turn a double into display text using the invariant culture. The static Instance is
 * one shared object whose methods can be turned into delegates that match the field signatures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RaceOverlay.App;

public partial class MainWindow
{
    [Serializable]
    private sealed partial class DashBindings
    {
        /// <summary>
        /// Every static field below is declared without an initializer, so it holds null until
        /// something assigns it, and invoking it before that throws NullReferenceException. This
        /// one has the same shape as FormatPair: it takes a nullable name/number pair and returns
        /// text.
        /// </summary>
        public static Func<(string, int)?, string> FormatPairDelegate;
        /// <summary>
        /// Getter and setter slots come mostly in pairs over Settings. The getter reads one value,
        /// and the setter takes the current Settings plus a new value and returns the updated
        /// Settings; GetDashSpeed and SetDashSpeed below have exactly these signatures.
        /// </summary>
        public static Func<Settings, bool> GetFlag1;
        public static Func<Settings, bool, Settings> SetFlag1;
        public static Func<Settings, bool> GetFlag2;
        public static Func<Settings, bool, Settings> SetFlag2;
        /// <summary>
        /// The number slots use double on both sides even when the stored property is an int.
        /// SetDashSegments and SetReferenceDelayMs, which fit this shape, do the narrowing
        /// themselves.
        /// </summary>
        public static Func<Settings, double> GetNumber1;
        public static Func<Settings, double, Settings> SetNumber1;
        public static Func<Settings, bool> GetFlag3;
        public static Func<Settings, bool, Settings> SetFlag3;
        public static Func<Settings, bool> GetFlag4;
        public static Func<Settings, bool, Settings> SetFlag4;
        public static Func<Settings, bool> GetFlag5;
        public static Func<Settings, bool, Settings> SetFlag5;
        public static Func<Settings, bool> GetFlag6;
        public static Func<Settings, bool, Settings> SetFlag6;
        public static Func<Settings, bool> GetFlag7;
        public static Func<Settings, bool, Settings> SetFlag7;
        public static Func<Settings, int> GetCount1;
        public static Func<Settings, int, Settings> SetCount1;
        /// <summary>
        /// This is a parameterless callback with no result, unlike the Settings-based slots around
        /// it.
        /// </summary>
        public static Action RefreshAction;
        public static Func<Settings, string> GetText1;
        public static Func<Settings, string, Settings> SetText1;
        public static Func<Settings, string> GetText2;
        public static Func<Settings, string, Settings> SetText2;
        public static Func<Settings, bool> GetFlag8;
        public static Func<Settings, bool, Settings> SetFlag8;
        /// <summary>
        /// This getter has no setter declared next to it, so it can only read its value;
        /// GetReferenceCuesFlag and IsCuesOn have the same read-only shape.
        /// </summary>
        public static Func<Settings, bool> GetFlag9;
        public static Func<Settings, int> GetCount2;
        public static Func<Settings, int, Settings> SetCount2;
        public static Func<Settings, double> GetNumber2;
        public static Func<Settings, double, Settings> SetNumber2;
        /// <summary>
        /// Number formatters take a double and return display text. FormatLeadSeconds and
        /// FormatDelayMs have this signature.
        /// </summary>
        public static Func<double, string> FormatNumber1;
        public static Func<Settings, bool> GetFlag10;
        public static Func<Settings, bool, Settings> SetFlag10;
        public static Func<Settings, string> GetText3;
        public static Func<Settings, string, Settings> SetText3;
        public static Func<Settings, bool> GetFlag11;
        public static Func<Settings, bool> GetFlag12;
        public static Func<Settings, double> GetNumber3;
        public static Func<Settings, double, Settings> SetNumber3;
        public static Func<Settings, double> GetNumber4;
        public static Func<Settings, double, Settings> SetNumber4;
        public static Func<double, string> FormatNumber2;
        public static Func<Settings, bool> GetFlag13;
        /// <summary>
        /// Here two setter slots follow one getter, so the getter and setter numbering drifts apart
        /// from this point on and matching numbers do not mark a pair.
        /// </summary>
        public static Func<Settings, bool, Settings> SetFlag11;
        public static Func<Settings, bool, Settings> SetFlag12;
        /// <summary>
        /// The passthrough slots map a Settings to a Settings with no extra argument, the same
        /// shape as StampGarage61Now and ClearCornersLook.
        /// </summary>
        public static Func<Settings, Settings> PassthroughSettings1;
        /// <summary>
        /// These slots are keyed by WidgetKind: some return a flag, and others later in the list
        /// return an order number, a title or a set of related kinds.
        /// </summary>
        public static Func<WidgetKind, bool> WidgetEnabled1;
        public static Func<double, string> FormatNumber3;
        public static Func<Settings, int> GetCount3;
        /// <summary>
        /// This slot joins a tuple of three strings into one string.
        /// </summary>
        public static Func<(string, string, string), string> FormatTripleText;
        public static Func<Settings, string> GetText4;
        public static Func<Settings, string, Settings> SetText4;
        public static Func<Settings, string> GetText5;
        public static Func<Settings, string, Settings> SetText5;
        /// <summary>
        /// This slot takes an element together with a Settings predicate and returns an element, so
        /// the predicate can be applied to any Settings the caller chooses.
        /// </summary>
        public static Func<(UIElement, Func<Settings, bool>), UIElement> UIElementTransform;
        public static Func<Settings, Settings> PassthroughSettings2;
        /// <summary>
        /// RadioChecked is a Func over RadioButton, while RadioPredicate further down is a
        /// Predicate over the same type. The two delegate types are not interchangeable even though
        /// both return bool.
        /// </summary>
        public static Func<RadioButton, bool> RadioChecked;
        public static Func<Settings, Settings> PassthroughSettings3;
        /// <summary>
        /// The loader slots take no arguments: one returns a read-only list of name/number pairs
        /// and the other returns a single string.
        /// </summary>
        public static Func<IReadOnlyList<(string, int)>> LoadPairList;
        public static Func<string> LoadText;
        /// <summary>
        /// This action receives a popup and a flag and returns nothing.
        /// </summary>
        public static Action<Popup, bool> SetPopupOpen;
        /// <summary>
        /// The reference-status and clock slots take no input. ReadNow returns a DateTime, but
        /// StampGarage61Now below reads DateTime.Now directly and does not use this slot.
        /// </summary>
        public static Func<RaceOverlay.Race.ReferenceStatus> ReadReferenceStatus;
        public static Func<DateTime> ReadNow;
        /// <summary>
        /// This slot receives one message string and returns nothing.
        /// </summary>
        public static Action<string> LogMessage;
        public static Func<WidgetKind, bool> WidgetEnabled2;
        public static Func<WidgetKind, int> WidgetOrder;
        public static Func<WidgetKind, bool> WidgetEnabled3;
        /// <summary>
        /// Given one kind, this slot returns a sequence of kinds, which the caller may enumerate
        /// lazily.
        /// </summary>
        public static Func<WidgetKind, IEnumerable<WidgetKind>> WidgetDependencies;
        public static Func<Border, bool> BorderVisible;
        /// <summary>
        /// This slot takes a key string and an array of strings and returns a sequence of strings.
        /// </summary>
        public static Func<(string, string[]), IEnumerable<string>> ExpandValues;
        public static Func<WidgetKind, string> WidgetTitle;
        /// <summary>
        /// RadioPredicate uses Predicate&lt;RadioButton&gt;, so it fits APIs that expect that type,
        /// such as List&lt;T&gt;.Find.
        /// </summary>
        public static Predicate<RadioButton> RadioPredicate;
        public static Func<Settings, Settings> PassthroughSettings4;
        public static Func<Settings, bool, Settings> SetFlag13;
        public static Func<Settings, bool> GetFlag14;
        public static Func<Settings, string> GetText6;
        public static Func<Settings, string, Settings> SetText6;
        public static Func<Settings, string> GetText7;
        public static Func<Settings, string, Settings> SetText7;
        public static Func<Settings, bool> GetFlag15;
        public static Func<Settings, bool, Settings> SetFlag14;
        public static Func<Settings, bool> GetFlag16;
        public static Func<Settings, bool, Settings> SetFlag15;
        public static Func<Settings, bool> GetFlag17;
        public static Func<Settings, bool, Settings> SetFlag16;
        public static Func<Settings, bool> GetFlag18;
        public static Func<Settings, bool, Settings> SetFlag17;
        public static Func<Settings, bool> GetFlag19;
        public static Func<Settings, bool, Settings> SetFlag18;
        public static Func<Settings, bool> GetFlag20;
        public static Func<Settings, bool, Settings> SetFlag19;
        public static Func<Settings, bool> GetFlag21;
        public static Func<Settings, bool, Settings> SetFlag20;
        public static Func<Settings, bool> GetFlag22;
        public static Func<Settings, bool, Settings> SetFlag21;
        public static Func<Settings, bool> GetFlag23;
        public static Func<Settings, bool, Settings> SetFlag22;
        public static Func<Settings, bool> GetFlag24;
        public static Func<Settings, bool, Settings> SetFlag23;
        public static Func<Settings, bool> GetFlag25;
        public static Func<Settings, bool, Settings> SetFlag24;
        public static Func<Settings, bool> GetFlag26;
        public static Func<Settings, int> GetCount4;
        public static Func<Settings, int, Settings> SetCount3;
        public static Func<Settings, bool> GetFlag27;
        public static Func<Settings, bool, Settings> SetFlag25;
        public static Func<Settings, bool> GetFlag28;
        public static Func<Settings, bool, Settings> SetFlag26;
        public static Func<Settings, bool> GetFlag29;
        public static Func<Settings, bool, Settings> SetFlag27;
        public static Func<Settings, bool> GetFlag30;
        public static Func<Settings, bool, Settings> SetFlag28;
        public static Func<Settings, bool> GetFlag31;
        public static Func<Settings, bool, Settings> SetFlag29;
        public static Func<Settings, bool> GetFlag32;
        public static Func<Settings, bool, Settings> SetFlag30;
        public static Func<Settings, int> GetCount5;
        public static Func<Settings, int, Settings> SetCount4;
        public static Func<Settings, double> GetNumber5;
        public static Func<Settings, double, Settings> SetNumber5;
        public static Func<double, string> FormatNumber4;
        public static Func<Settings, string> GetText8;
        public static Func<Settings, string, Settings> SetText8;
        public static Func<Settings, string> GetText9;
        public static Func<Settings, string, Settings> SetText9;
        public static Func<Settings, bool> GetFlag33;
        public static Func<Settings, bool> GetFlag34;
        public static Func<Settings, bool, Settings> SetFlag31;
        public static Func<Settings, bool> GetFlag35;
        public static Func<Settings, bool, Settings> SetFlag32;
        public static Func<Settings, bool> GetFlag36;
        public static Func<Settings, bool, Settings> SetFlag33;
        public static Func<Settings, bool> GetFlag37;
        public static Func<Settings, bool, Settings> SetFlag34;
        public static Func<Settings, bool> GetFlag38;
        public static Func<Settings, bool, Settings> SetFlag35;
        public static Func<Settings, bool> GetFlag39;
        public static Func<Settings, bool, Settings> SetFlag36;
        public static Func<Settings, bool> GetFlag40;
        public static Func<Settings, bool, Settings> SetFlag37;
        public static Func<Settings, bool> GetFlag41;
        public static Func<Settings, bool, Settings> SetFlag38;
        public static Func<Settings, bool> GetFlag42;
        public static Func<Settings, bool, Settings> SetFlag39;
        public static Func<Settings, bool> GetFlag43;
        public static Func<Settings, bool, Settings> SetFlag40;
        public static Func<Settings, bool> GetFlag44;
        public static Func<Settings, bool, Settings> SetFlag41;
        public static Func<Settings, bool> GetFlag45;
        public static Func<Settings, bool, Settings> SetFlag42;
        public static Func<Settings, bool> GetFlag46;
        public static Func<Settings, bool, Settings> SetFlag43;
        public static Func<Settings, string> GetText10;
        public static Func<Settings, string, Settings> SetText10;
        public static Func<Settings, double> GetNumber6;
        public static Func<Settings, double, Settings> SetNumber6;
        public static Func<Settings, string> GetText11;
        public static Func<Settings, string, Settings> SetText11;
        public static Func<Settings, string> GetText12;
        public static Func<Settings, string, Settings> SetText12;
        public static Func<Settings, bool> GetFlag47;
        public static Func<Settings, bool, Settings> SetFlag44;
        public static Func<Settings, bool> GetFlag48;
        public static Func<Settings, bool, Settings> SetFlag45;
        public static Func<Settings, bool> GetFlag49;
        public static Func<Settings, bool, Settings> SetFlag46;
        public static Func<Settings, bool> GetFlag50;
        public static Func<Settings, bool, Settings> SetFlag47;
        public static Func<Settings, string> GetText13;
        public static Func<Settings, string, Settings> SetText13;
        public static Func<Settings, bool> GetFlag51;
        public static Func<Settings, bool, Settings> SetFlag48;
        public static Func<Settings, bool> GetFlag52;
        public static Func<Settings, bool, Settings> SetFlag49;
        public static Func<Settings, bool> GetFlag53;
        public static Func<Settings, bool, Settings> SetFlag50;
        public static Func<Settings, bool> GetFlag54;
        public static Func<Settings, bool, Settings> SetFlag51;
        public static Func<Settings, bool> GetFlag55;
        public static Func<Settings, bool> GetFlag56;
        public static Func<Settings, double> GetNumber7;
        public static Func<Settings, double, Settings> SetNumber7;
        public static Func<Settings, bool> GetFlag57;
        public static Func<Settings, bool, Settings> SetFlag52;
        public static Func<Settings, bool> GetFlag58;
        public static Func<Settings, bool, Settings> SetFlag53;
        public static Func<Settings, double> GetNumber8;
        public static Func<Settings, double, Settings> SetNumber8;
        public static Func<Settings, bool> GetFlag59;
        public static Func<Settings, double> GetNumber9;
        public static Func<Settings, double, Settings> SetNumber9;
        public static Func<Settings, bool> GetFlag60;
        public static Func<Settings, bool, Settings> SetFlag54;
        public static Func<Settings, bool> GetFlag61;
        public static Func<Settings, bool, Settings> SetFlag55;
        public static Func<Settings, double> GetNumber10;
        public static Func<Settings, double, Settings> SetNumber10;
        public static Func<double, string> FormatNumber5;
        public static Func<Settings, bool> GetFlag62;
        public static Func<Settings, bool, Settings> SetFlag56;
        public static Func<Settings, bool> GetFlag63;
        public static Func<Settings, bool, Settings> SetFlag57;
        public static Func<Settings, double> GetNumber11;
        public static Func<Settings, double, Settings> SetNumber11;
        public static Func<double, string> FormatNumber6;
        public static Func<Settings, double> GetNumber12;
        public static Func<Settings, double, Settings> SetNumber12;
        public static Func<Settings, double> GetNumber13;
        public static Func<Settings, double, Settings> SetNumber13;
        public static Func<double, string> FormatNumber7;
        public static Func<Settings, string> GetText14;
        public static Func<Settings, string, Settings> SetText14;
        public static Func<Settings, string> GetText15;
        public static Func<Settings, string, Settings> SetText15;
        public static Func<Settings, string> GetText16;
        public static Func<Settings, string, Settings> SetText16;
        public static Func<Settings, bool> GetFlag64;
        public static Func<Settings, bool, Settings> SetFlag58;
        public static Func<Settings, bool> GetFlag65;
        public static Func<Settings, bool, Settings> SetFlag59;
        public static Func<Settings, bool> GetFlag66;
        public static Func<Settings, bool, Settings> SetFlag60;
        public static Func<Settings, bool> GetFlag67;
        public static Func<Settings, bool, Settings> SetFlag61;
        public static Func<Settings, int> GetCount6;
        public static Func<Settings, int, Settings> SetCount5;
        public static Func<Settings, double> GetNumber14;
        public static Func<Settings, double, Settings> SetNumber14;
        public static Func<Settings, double> GetNumber15;
        public static Func<Settings, double, Settings> SetNumber15;
        public static Func<Settings, bool, Settings> SetFlag62;
        public static Func<Settings, string> GetText17;
        public static Func<Settings, string, Settings> SetText17;
        public static Func<Settings, bool> GetFlag68;
        public static Func<Settings, bool, Settings> SetFlag63;
        public static Func<Settings, bool> GetFlag69;
        public static Func<Settings, bool, Settings> SetFlag64;
        public static Func<Settings, bool> GetFlag70;
        public static Func<Settings, bool, Settings> SetFlag65;
        public static Func<Settings, bool> GetFlag71;
        public static Func<Settings, bool, Settings> SetFlag66;
        public static Func<Settings, bool> GetFlag72;
        public static Func<Settings, bool> GetFlag73;
        public static Func<Settings, bool, Settings> SetFlag67;
        public static Func<Settings, bool> GetFlag74;
        public static Func<Settings, bool, Settings> SetFlag68;
        public static Func<Settings, bool> GetFlag75;
        public static Func<Settings, bool, Settings> SetFlag69;
        public static Func<Settings, int> GetCount7;
        public static Func<Settings, int, Settings> SetCount6;
        public static Func<Settings, double> GetNumber16;
        public static Func<Settings, double, Settings> SetNumber16;
        public static Func<Settings, double> GetNumber17;
        public static Func<Settings, double, Settings> SetNumber17;
        public static Func<Settings, double> GetNumber18;
        public static Func<Settings, double, Settings> SetNumber18;
        public static Func<Settings, bool> GetFlag76;
        public static Func<Settings, double> GetNumber19;
        public static Func<Settings, double, Settings> SetNumber19;
        public static Func<Settings, bool> GetFlag77;
        public static Func<Settings, bool, Settings> SetFlag70;
        public static Func<Settings, bool> GetFlag78;
        public static Func<Settings, bool, Settings> SetFlag71;
        public static Func<Settings, int> GetCount8;
        public static Func<Settings, int, Settings> SetCount7;
        public static Func<Settings, double> GetNumber20;
        public static Func<Settings, double, Settings> SetNumber20;
        public static Func<Settings, double> GetNumber21;
        public static Func<Settings, double, Settings> SetNumber21;
        public static Func<Settings, bool> GetFlag79;
        public static Func<Settings, bool, Settings> SetFlag72;
        public static Func<Settings, bool> GetFlag80;
        public static Func<Settings, bool, Settings> SetFlag73;
        public static Func<Settings, bool> GetFlag81;
        public static Func<Settings, bool, Settings> SetFlag74;
        public static Func<Settings, bool> GetFlag82;
        public static Func<Settings, bool, Settings> SetFlag75;
        public static Func<Settings, bool> GetFlag83;
        public static Func<Settings, bool, Settings> SetFlag76;
        public static Func<Settings, double> GetNumber22;
        public static Func<Settings, double, Settings> SetNumber22;
        public static Func<Settings, string> GetText18;
        public static Func<Settings, string, Settings> SetText18;
        public static Func<Settings, string> GetText19;
        public static Func<Settings, string, Settings> SetText19;
        public static Func<Settings, string> GetText20;
        public static Func<Settings, string, Settings> SetText20;
        public static Func<Settings, string> GetText21;
        public static Func<Settings, string, Settings> SetText21;
        public static Func<Settings, string> GetText22;
        public static Func<Settings, string, Settings> SetText22;
        public static Func<Settings, int> GetCount9;
        public static Func<Settings, bool> GetFlag84;
        public static Func<Settings, bool, Settings> SetFlag77;
        public static Func<Settings, bool> GetFlag85;
        public static Func<Settings, bool, Settings> SetFlag78;
        public static Func<Settings, bool> GetFlag86;
        public static Func<Settings, bool, Settings> SetFlag79;
        public static Func<Settings, bool> GetFlag87;
        public static Func<Settings, bool, Settings> SetFlag80;
        public static Func<Settings, bool> GetFlag88;
        public static Func<Settings, bool, Settings> SetFlag81;
        public static Func<Settings, bool> GetFlag89;
        public static Func<Settings, bool, Settings> SetFlag82;
        public static Func<Settings, bool> GetFlag90;
        public static Func<Settings, bool, Settings> SetFlag83;
        public static Func<Settings, int> GetCount10;
        public static Func<Settings, int, Settings> SetCount8;
        public static Func<Settings, double> GetNumber23;
        public static Func<Settings, double, Settings> SetNumber23;
        public static Func<Settings, int> GetCount11;
        public static Func<Settings, int, Settings> SetCount9;
        public static Func<Settings, int> GetCount12;
        public static Func<Settings, int, Settings> SetCount10;
        public static Func<Settings, bool> GetFlag91;
        public static Func<Settings, bool, Settings> SetFlag84;
        public static Func<Settings, bool> GetFlag92;
        public static Func<Settings, bool, Settings> SetFlag85;
        public static Func<Settings, bool> GetFlag93;
        public static Func<Settings, string> GetText23;
        public static Func<Settings, string, Settings> SetText23;
        public static Func<Settings, string> GetText24;
        public static Func<Settings, string, Settings> SetText24;
        public static Func<Settings, string> GetText25;
        public static Func<Settings, string, Settings> SetText25;
        public static Func<Settings, string> GetText26;
        public static Func<Settings, string, Settings> SetText26;
        public static Func<Settings, bool> GetFlag94;
        public static Func<Settings, bool, Settings> SetFlag86;
        public static Func<Settings, bool> GetFlag95;
        public static Func<Settings, string> GetText27;
        public static Func<Settings, string, Settings> SetText27;
        public static Func<Settings, string> GetText28;
        public static Func<Settings, string, Settings> SetText28;
        public static Func<Settings, string> GetText29;
        public static Func<Settings, string, Settings> SetText29;
        public static Func<Settings, string> GetText30;
        public static Func<Settings, string, Settings> SetText30;
        public static Func<Settings, string> GetText31;
        public static Func<Settings, string, Settings> SetText31;
        public static Func<Settings, bool> GetFlag96;
        public static Func<Settings, bool, Settings> SetFlag87;
        public static Func<Settings, bool> GetFlag97;
        public static Func<Settings, bool, Settings> SetFlag88;
        public static Func<Settings, bool> GetFlag98;
        public static Func<Settings, bool, Settings> SetFlag89;
        public static Func<Settings, bool> GetFlag99;
        public static Func<Settings, bool, Settings> SetFlag90;
        public static Func<Settings, bool> GetFlag100;
        public static Func<Settings, bool, Settings> SetFlag91;
        /// <summary>
        /// This slot orders stints columns by mapping each one to an int, and StandingsColumnOrder
        /// further down does the same for standings columns.
        /// </summary>
        public static Func<StintsColumn, int> StintsColumnOrder;
        public static Func<Settings, double> GetNumber24;
        public static Func<Settings, double, Settings> SetNumber24;
        public static Func<Settings, double> GetNumber25;
        public static Func<Settings, double, Settings> SetNumber25;
        public static Func<double, string> FormatNumber8;
        public static Func<Settings, double> GetNumber26;
        public static Func<Settings, double, Settings> SetNumber26;
        public static Func<double, string> FormatNumber9;
        public static Func<Settings, string> GetText32;
        public static Func<Settings, int> GetCount13;
        public static Func<Settings, int, Settings> SetCount11;
        public static Func<Settings, bool> GetFlag101;
        public static Func<Settings, bool, Settings> SetFlag92;
        public static Func<Settings, double> GetNumber27;
        public static Func<Settings, double, Settings> SetNumber27;
        public static Func<double, string> FormatNumber10;
        public static Func<Settings, double> GetNumber28;
        public static Func<Settings, double, Settings> SetNumber28;
        public static Func<double, string> FormatNumber11;
        public static Func<Settings, bool> GetFlag102;
        public static Func<Settings, bool, Settings> SetFlag93;
        public static Func<Settings, bool> GetFlag103;
        public static Func<Settings, bool, Settings> SetFlag94;
        public static Func<Settings, bool> GetFlag104;
        public static Func<Settings, bool, Settings> SetFlag95;
        public static Func<Settings, bool> GetFlag105;
        public static Func<Settings, bool, Settings> SetFlag96;
        public static Func<Settings, bool> GetFlag106;
        public static Func<Settings, bool, Settings> SetFlag97;
        public static Func<Settings, bool> GetFlag107;
        public static Func<Settings, bool, Settings> SetFlag98;
        public static Func<Settings, bool> GetFlag108;
        public static Func<Settings, bool, Settings> SetFlag99;
        public static Func<Settings, double> GetNumber29;
        public static Func<Settings, double, Settings> SetNumber29;
        public static Func<double, string> FormatNumber12;
        public static Func<Settings, string> GetText33;
        public static Func<Settings, string, Settings> SetText33;
        public static Func<Settings, string> GetText34;
        public static Func<Settings, string, Settings> SetText34;
        public static Func<Settings, string> GetText35;
        public static Func<Settings, string, Settings> SetText35;
        public static Func<Settings, bool> GetFlag109;
        public static Func<Settings, double> GetNumber30;
        public static Func<Settings, double, Settings> SetNumber30;
        public static Func<Settings, double> GetNumber31;
        public static Func<Settings, double, Settings> SetNumber31;
        public static Func<Settings, double> GetNumber32;
        public static Func<Settings, double, Settings> SetNumber32;
        public static Func<Settings, string> GetText36;
        public static Func<Settings, string, Settings> SetText36;
        public static Func<StandingsColumn, int> StandingsColumnOrder;
        public static Func<Settings, double> GetNumber33;
        public static Func<Settings, double, Settings> SetNumber33;
        public static Func<double, string> FormatNumber13;
        public static Func<double, string> FormatNumber14;
        public static Func<Settings, bool> GetFlag110;
        public static Func<Settings, bool, Settings> SetFlag100;
        public static Func<Settings, bool> GetFlag111;
        public static Func<Settings, string> GetText37;
        public static Func<Settings, string, Settings> SetText37;
        public static Func<Settings, string> GetText38;
        public static Func<Settings, string, Settings> SetText38;
        public static Func<Settings, string> GetText39;
        public static Func<Settings, string, Settings> SetText39;
        public static Func<Settings, string> GetText40;
        public static Func<Settings, string, Settings> SetText40;
        public static Func<Settings, string> GetText41;
        public static Func<Settings, string, Settings> SetText41;
        public static Func<Settings, int> GetCount14;
        public static Func<Settings, int, Settings> SetCount12;
        public static Func<Settings, string> GetText42;
        public static Func<Settings, string, Settings> SetText42;
        public static Func<Settings, string> GetText43;
        public static Func<Settings, string, Settings> SetText43;
        public static Func<Settings, string> GetText44;
        public static Func<Settings, string, Settings> SetText44;
        public static Func<Settings, string> GetText45;
        public static Func<Settings, string, Settings> SetText45;
        public static Func<Settings, int> GetCount15;
        public static Func<Settings, int, Settings> SetCount13;
        public static Func<Settings, int> GetCount16;
        public static Func<Settings, int, Settings> SetCount14;
        public static Func<Settings, int> GetCount17;
        public static Func<Settings, int, Settings> SetCount15;
        public static Func<Settings, int> GetCount18;
        public static Func<Settings, int, Settings> SetCount16;
        public static Func<Settings, int> GetCount19;
        public static Func<Settings, int, Settings> SetCount17;
        public static Func<Settings, string> GetText46;
        public static Func<Settings, string, Settings> SetText46;
        public static Func<Settings, int> GetCount20;
        public static Func<Settings, int, Settings> SetCount18;
        public static Func<Settings, Settings> PassthroughSettings5;
        /// <summary>
        /// These slots work on PedalOverlay.MonitorInfo values: two map a monitor to an int, and
        /// SelectRowGroup maps it to a PedalOverlay.ScreenRect.
        /// </summary>
        public static Func<PedalOverlay.MonitorInfo, int> GetItemOrder1;
        public static Func<PedalOverlay.MonitorInfo, int> GetItemOrder2;
        public static Func<PedalOverlay.MonitorInfo, PedalOverlay.ScreenRect> SelectRowGroup;
        public static Func<Settings, string> GetText47;
        public static Func<Settings, string, Settings> SetText47;
        public static Func<Settings, Settings> PassthroughSettings6;

        /// <summary>
        /// This single shared instance is created when the type is initialized. The methods below
        /// are instance members, so a delegate built from them needs an object like this one as its
        /// target.
        /// </summary>
        public static readonly DashBindings Instance = new DashBindings();

        /// <summary>
        /// Formats an optional pair as "name=number". For example, ("Monza", 3) gives "Monza=3".
        /// When Item1 is null, string concatenation treats it as empty, so (null, 3) gives "=3".
        /// </summary>
        internal string FormatPair((string, int)? pair)
        {
            // When no pair is supplied, the result is an empty string rather than null, so callers
            // can show or compare it directly.
            if (!pair.HasValue)
                return "";
            var p = pair.GetValueOrDefault();
            // The invariant culture keeps the number free of locale-specific formatting; for
            // example, -12 is always written with a plain hyphen-minus.
            return p.Item1 + "=" + p.Item2.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the Dash section directly, so s and its Dash section must be non-null.
        /// </summary>
        internal bool GetDashSpeed(Settings s) => s.Dash.Speed;

        /// <summary>
        /// The lambda copies the current Dash record with only Speed replaced, and WithDash puts
        /// that copy into the Settings it returns. The s passed in is left as it was, so the caller
        /// must use the returned value.
        /// </summary>
        internal Settings SetDashSpeed(Settings s, bool on) => WithDash(s, o => o with { Speed = on });

        internal bool GetDashRpm(Settings s) => s.Dash.Rpm;

        internal Settings SetDashRpm(Settings s, bool on) => WithDash(s, o => o with { Rpm = on });

        /// <summary>
        /// The int Segments value widens to double with no loss, which matches the double-based
        /// number slots.
        /// </summary>
        internal double GetDashSegments(Settings s) => s.Dash.Segments;

        /// <summary>
        /// The cast truncates toward zero, so 12.9 is stored as 12 and -0.5 as 0. The cast is
        /// unchecked, so a value beyond the int range gives an unspecified result.
        /// </summary>
        internal Settings SetDashSegments(Settings s, double v) => WithDash(s, o => o with { Segments = (int)v });

        internal bool GetDashWhiteBar(Settings s) => s.Dash.WhiteBar;

        internal Settings SetDashWhiteBar(Settings s, bool on) => WithDash(s, o => o with { WhiteBar = on });

        /// <summary>
        /// Reference text settings are returned exactly as stored, including null.
        /// </summary>
        internal string GetBrakeSound(Settings s) => s.Reference.BrakeSound;

        internal Settings SetBrakeSound(Settings s, string v) => WithReference(s, o => o with { BrakeSound = v });

        internal string GetReferenceLap(Settings s) => s.Reference.Lap;

        /// <summary>
        /// The new lap text is stored as given: no trimming or null check happens here.
        /// </summary>
        internal Settings SetReferenceLap(Settings s, string v) => WithReference(s, o => o with { Lap = v });

        internal bool GetReferenceCues(Settings s) => s.Reference.Cues;

        internal Settings SetReferenceCues(Settings s, bool on) => WithReference(s, o => o with { Cues = on });

        /// <summary>
        /// Reads the same Cues property as GetReferenceCues and returns the same result for any
        /// Settings.
        /// </summary>
        internal bool GetReferenceCuesFlag(Settings s) => s.Reference.Cues;

        /// <summary>
        /// Beeps is already an int, so unlike the double-based setters, no conversion happens on
        /// either side.
        /// </summary>
        internal int GetReferenceBeeps(Settings s) => s.Reference.Beeps;

        internal Settings SetReferenceBeeps(Settings s, int v) => WithReference(s, o => o with { Beeps = v });

        internal double GetReferenceLead(Settings s) => s.Reference.Lead;

        /// <summary>
        /// Math.Round with one digit uses the default to-even rule for midpoints, so 0.25 is stored
        /// as 0.2 and 0.75 as 0.8. A value of 1.04 becomes 1.0.
        /// </summary>
        internal Settings SetReferenceLead(Settings s, double v) => WithReference(s, o => o with { Lead = Math.Round(v, 1) });

        /// <summary>
        /// The "F1" format always shows exactly one decimal, so 2 shows as "2.0 s" and 1.5 as "1.5
        /// s". The invariant culture keeps the decimal point as a period whatever the machine's
        /// locale.
        /// </summary>
        internal string FormatLeadSeconds(double v) => v.ToString("F1", CultureInfo.InvariantCulture) + " s";

        internal bool GetReferenceBrakeTone(Settings s) => s.Reference.BrakeTone;

        internal Settings SetReferenceBrakeTone(Settings s, bool on) => WithReference(s, o => o with { BrakeTone = on });

        internal string GetReferenceBeepSound(Settings s) => s.Reference.BeepSound;

        internal Settings SetReferenceBeepSound(Settings s, string v) => WithReference(s, o => o with { BeepSound = v });

        /// <summary>
        /// This is true only when both Cues and BrakeTone are on. Because &amp;&amp;
        /// short-circuits, BrakeTone is not read when Cues is off.
        /// </summary>
        internal bool IsCuesWithBrakeTone(Settings s) => s.Reference.Cues && s.Reference.BrakeTone;

        /// <summary>
        /// This gives the same answer as GetReferenceCues, in the getter-only shape.
        /// </summary>
        internal bool IsCuesOn(Settings s) => s.Reference.Cues;

        internal double GetReferenceVolume(Settings s) => s.Reference.Volume;

        /// <summary>
        /// Unlike the lead setter, the volume is stored without rounding or clamping, so any double
        /// the caller supplies, including negative ones, is kept.
        /// </summary>
        internal Settings SetReferenceVolume(Settings s, double v) => WithReference(s, o => o with { Volume = v });

        internal double GetReferenceDelayMs(Settings s) => s.Reference.DelayMs;

        /// <summary>
        /// The double is truncated toward zero into the int DelayMs, so 150.7 becomes 150. The
        /// matching getter widens it back to double with no loss.
        /// </summary>
        internal Settings SetReferenceDelayMs(Settings s, double v) => WithReference(s, o => o with { DelayMs = (int)v });

        /// <summary>
        /// The number text comes from MainWindow.Count, and this method only appends the " ms" unit
        /// after it.
        /// </summary>
        internal string FormatDelayMs(double v) => MainWindow.Count(v) + " ms";

        internal bool GetReferenceInRaces(Settings s) => s.Reference.InRaces;

        internal Settings SetReferenceInRaces(Settings s, bool on) => WithReference(s, o => o with { InRaces = on });

        /// <summary>
        /// Builds the new widgets value itself instead of using a section helper. It passes the
        /// ReferenceGraph kind and a copy of the current ReferenceGraph entry, with only Enabled
        /// replaced, to Widgets.With, then places the result in a copy of s.
        /// </summary>
        internal Settings SetReferenceGraphEnabled(Settings s, bool on)
            => s with { Widgets = s.Widgets.With(WidgetKind.ReferenceGraph, s.Widgets.ReferenceGraph with { Enabled = on }) };

        /// <summary>
        /// The stamp is 17 digits: four for the year, then two each for month, day, 24-hour hour,
        /// minute and second, then three for milliseconds, all zero-padded. Two stamps therefore
        /// sort as text in time order. It uses local time from the machine clock at the moment of
        /// the call.
        /// </summary>
        internal Settings StampGarage61Now(Settings s)
            => s with { Reference = s.Reference with { Garage61Stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) } };

        /// <summary>
        /// Sets Corners to null in a copy of Look, so the Corners property must accept null. Every
        /// other part of Look and Settings is carried over unchanged.
        /// </summary>
        internal Settings ClearCornersLook(Settings s) => s with { Look = s.Look with { Corners = null } };

        /// <summary>
        /// Fuel settings follow the same pattern as the Dash and Reference ones: getters read
        /// s.Fuel directly, and setters copy the Fuel section inside WithFuel.
        /// </summary>
        internal string GetFuelLayout(Settings s) => s.Fuel.Layout;

        /// <summary>
        /// The layout text is stored as given, with no check against any fixed set of values.
        /// </summary>
        internal Settings SetFuelLayout(Settings s, string v) => WithFuel(s, o => o with { Layout = v });

        internal bool GetFuelCaptions(Settings s) => s.Fuel.Captions;

        internal Settings SetFuelCaptions(Settings s, bool on) => WithFuel(s, o => o with { Captions = on });

        /// <summary>
        /// The getter reads the FuelLevel property under a shorter method name.
        /// </summary>
        internal bool GetFuelLevel(Settings s) => s.Fuel.FuelLevel;

        internal Settings SetFuelLevel(Settings s, bool on) => WithFuel(s, o => o with { FuelLevel = on });

        internal bool GetFuelLapsInRace(Settings s) => s.Fuel.LapsInRace;

        internal Settings SetFuelLapsInRace(Settings s, bool on) => WithFuel(s, o => o with { LapsInRace = on });

        internal bool GetFuelLastLap(Settings s) => s.Fuel.LastLap;

        internal Settings SetFuelLastLap(Settings s, bool on) => WithFuel(s, o => o with { LastLap = on });

        /// <summary>
        /// Like every Fuel flag setter here, this one changes one property on a copy, so setting a
        /// flag to its current value still produces a new Settings.
        /// </summary>
        internal bool GetFuelStops(Settings s) => s.Fuel.Stops;

        internal Settings SetFuelStops(Settings s, bool on) => WithFuel(s, o => o with { Stops = on });

        internal bool GetFuelAverage(Settings s) => s.Fuel.Average;

        internal Settings SetFuelAverage(Settings s, bool on) => WithFuel(s, o => o with { Average = on });

        /// <summary>
        /// The getter reads the LapsRemain property.
        /// </summary>
        internal bool GetFuelLapsRemain(Settings s) => s.Fuel.LapsRemain;

        internal Settings SetFuelLapsRemain(Settings s, bool on) => WithFuel(s, o => o with { LapsRemain = on });

        internal bool GetFuelRefuel(Settings s) => s.Fuel.Refuel;

        internal Settings SetFuelRefuel(Settings s, bool on) => WithFuel(s, o => o with { Refuel = on });

        /// <summary>
        /// Reads the FuelAtEnd property from the Fuel section; this class declares no setter for
        /// it.
        /// </summary>
        internal bool GetFuelAtEnd(Settings s) => s.Fuel.FuelAtEnd;
    }
}
