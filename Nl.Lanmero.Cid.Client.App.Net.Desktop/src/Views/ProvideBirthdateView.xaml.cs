/*
 * Implements a masked birthdate field in a text box laid out as dd-mm-jjjj, where day, month and
 * year are each edited as one selected segment. Digit keys pass through to OnPreviewTextInput,
 * which shifts the typed digit into the selected segment's number and moves on once the segment is
 * complete. Arrow keys move between segments or step the value with roll-over, and every other key
 * is swallowed. After each change, UpdateBirthdateText rebuilds the whole string, showing
 * placeholder letters for untouched segments. Programmatic selection changes detach
 * OnSelectionChanged first, so that handler reacts only to the user's clicks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class ProvideBirthdateView : UserControl
    {
        private enum Selection
        {
            Day,
            Month,
            Year,
            None
        }

        private const char DayChar = 'd';
        private const char MonthChar = 'm';
        private const char YearChar = 'j';
        private const char Splitter = '-';

        private const Int32 DayIndex = 0;
        private const Int32 DayLength = 2;

        /// <summary>
        /// Segments sit at fixed offsets with one splitter between them: day at 0–1, month at 3–4
        /// and year at 6–9, for a total length of 10.
        /// </summary>
        private const Int32 MonthIndex = DayIndex + DayLength + 1;
        private const Int32 MonthLength = 2;

        private const Int32 YearIndex = MonthIndex + MonthLength + 1;
        private const Int32 YearLength = 4;

        /// <summary>
        /// These start at today's date but stay hidden behind placeholders until their changed flag
        /// is set, so pressing Up or Down on an untouched segment steps from today's value.
        /// </summary>
        private Int32 _day = DateTime.Now.Day;
        private Int32 _month = DateTime.Now.Month;
        private Int32 _year = DateTime.Now.Year;

        private Boolean _dayChanged;
        private Boolean _monthChanged;
        private Boolean _yearChanged;

        /// <summary>
        /// Counts the digits typed into the current segment; it is reset whenever a segment is
        /// selected and on Backspace.
        /// </summary>
        private Int32 _numbersEntered;

        public ProvideBirthdateView()
        {
            InitializeComponent();
            // A fully transparent caret hides the caret, since the current segment is shown by its
            // selection instead.
            birthdateInput.CaretBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            // Deferred to Background priority so the first text, selection and focus are applied
            // after pending higher-priority work such as loading and layout.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                                        (Action) (() =>
                                                                  {
                                                                      UpdateBirthdateText();
                                                                      Select(Selection.Day);
                                                                      birthdateInput.Focus();
                                                                  }));
        }

        private void OnPreviewKeyDown(Object sender, KeyEventArgs args)
        {
            switch (args.Key)
            {
                case Key.Left:
                    SelectPrevious();
                    break;

                case Key.Right:
                    SelectNext();
                    break;

                case Key.Up:
                    AddToSelectedValue(1, true);
                    break;

                case Key.Down:
                    AddToSelectedValue(-1, true);
                    break;

                case Key.Back:
                    // With the count at zero, PrepareSelectedValue multiplies the segment by 0, so
                    // Backspace sets it to 0 rather than removing one digit; a segment not yet
                    // changed still shows its placeholder.
                    _numbersEntered = 0;
                    PrepareSelectedValue();
                    UpdateBirthdateText();
                    break;

                // Tab is handled here so focus stays in the field; on the year segment SelectNext
                // has no case, so Tab leaves the selection unchanged.
                case Key.Tab:

                    if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                        SelectPrevious();
                    else
                        SelectNext();

                    break;

                default:
                    // Digits return unhandled so they reach OnPreviewTextInput as text; every
                    // other key falls through to Handled = true and is dropped.
                    if ((args.Key >= Key.D0 && args.Key <= Key.D9) ||
                        (args.Key >= Key.NumPad0 && args.Key <= Key.NumPad9))
                        return;

                    break;
            }
            args.Handled = true;
        }

        private void OnPreviewTextInput(Object sender, TextCompositionEventArgs args)
        {
            // Digit keys get here, but with Shift or another layout their text may be no digit:
            // GetNumericValue then yields -1 and the text is dropped.
            var number = (Int32)Char.GetNumericValue(args.Text[0]);
            // Input is ignored when the selection is not exactly at a segment start, as after the
            // year is complete.
            if (number >= 0 && CurrentSelection() != Selection.None)
            {
                // Typing 1 then 5 on the day: the first digit clears the day to 0 and adds 1; the
                // second shifts it to 10 and adds 5, giving 15, and two digits move the selection
                // to the month.
                PrepareSelectedValue();
                AddToSelectedValue(number);
                _numbersEntered += 1;
                ChangeSelectionWhenReady();
            }

            args.Handled = true;
        }

        private void OnSelectionChanged(Object sender, RoutedEventArgs args)
        {
            var currentSelectionIndex = birthdateInput.SelectionStart;
            // Any selection start is snapped to a whole segment: below 3 or at 10 and beyond picks
            // the day, below 6 the month, and otherwise the year; for example, a click at index 4
            // selects 3–4.
            if (currentSelectionIndex < DayIndex + DayLength + 1 || currentSelectionIndex >= MonthIndex + MonthLength + 1 + YearLength)
                Select(Selection.Day);
            else if (currentSelectionIndex < YearIndex)
                Select(Selection.Month);
            else
                Select(Selection.Year);
            args.Handled = true;
        }

        private Selection CurrentSelection()
        {
            switch (birthdateInput.SelectionStart)
            {
                case DayIndex:
                    return Selection.Day;

                case MonthIndex:
                    return Selection.Month;

                case YearIndex:
                    return Selection.Year;

                default:
                    return Selection.None;
            }
        }

        private void Select(Selection selection)
        {
            // Detached while the selection is set, so this change does not re-enter
            // OnSelectionChanged.
            birthdateInput.SelectionChanged -= OnSelectionChanged;

            _numbersEntered = 0;
            switch (selection)
            {
                case Selection.Day:
                    birthdateInput.SelectionStart = DayIndex;
                    birthdateInput.SelectionLength = DayLength;
                    break;

                case Selection.Month:
                    birthdateInput.SelectionStart = MonthIndex;
                    birthdateInput.SelectionLength = MonthLength;
                    break;

                case Selection.Year:
                    birthdateInput.SelectionStart = YearIndex;
                    birthdateInput.SelectionLength = YearLength;
                    break;

                case Selection.None:
                    // Index 10 is the end of the text, so no segment is selected and
                    // CurrentSelection returns None; focus then moves to NextButton.
                    birthdateInput.SelectionStart = 10;
                    birthdateInput.SelectionLength = 0;
                    NextButton.Focus();
                    break;
            }
            birthdateInput.SelectionChanged += OnSelectionChanged;
        }

        private void SelectNext()
        {
            switch (CurrentSelection())
            {
                case Selection.Day:
                    Select(Selection.Month);
                    break;

                case Selection.Month:
                    Select(Selection.Year);
                    break;
            }
        }

        private void SelectPrevious()
        {
            switch (CurrentSelection())
            {
                case Selection.Year:
                    Select(Selection.Month);
                    break;

                case Selection.Month:
                    Select(Selection.Day);
                    break;
            }
        }

        private void PrepareSelectedValue()
        {
            switch (CurrentSelection())
            {
                case Selection.Day:

                    // With no digits yet, the value becomes 0 so the first digit replaces it;
                    // after that, it shifts one decimal place left before the next digit is added.
                    _day *= _numbersEntered > 0 ? 10 : 0;

                    break;
                case Selection.Month:

                    _month *= _numbersEntered > 0 ? 10 : 0;

                    break;
                case Selection.Year:

                    _year *= _numbersEntered > 0 ? 10 : 0;

                    break;
            }
        }

        private void ChangeSelectionWhenReady()
        {
            switch (CurrentSelection())
            {
                case Selection.Day:

                    // A first digit above 3 cannot start a two-digit day, so the month is selected
                    // at once; typing 4 gives day 04.
                    if (_day > 3 | _numbersEntered >= DayLength)
                        Select(Selection.Month);

                    break;
                case Selection.Month:

                    // Likewise, a first month digit above 1 completes the month; for example, 2
                    // gives 02.
                    if (_month > 1 | _numbersEntered >= MonthLength)
                        Select(Selection.Year);

                    break;
                case Selection.Year:

                    // After four year digits, the selection leaves the field and focus goes to
                    // NextButton.
                    if (_numbersEntered >= YearLength)
                        Select(Selection.None);

                    break;
            }
        }

        private void AddToSelectedValue(Int32 amount, Boolean rollOver = false)
        {
            switch (CurrentSelection())
            {
                case Selection.Day:
                    AddDay(amount, rollOver);
                    break;
                case Selection.Month:
                    AddMonth(amount, rollOver);
                    break;
                case Selection.Year:
                    AddYear(amount, rollOver);
                    break;
            }

            UpdateBirthdateText();
        }

        private void AddDay(Int32 amount, Boolean rollOver = false)
        {
            _day += amount;

            // Typed values above 31 clamp to 31, so 3 then 9 gives 31. With roll-over, as for Up
            // and Down, 31 + 1 wraps to 1 and 1 − 1 wraps to 31. A typed 0 below 1 is kept.
            if (_day > 31)
                _day = rollOver ? 1 : 31;
            else if (_day < 1)
                _day = rollOver ? 31 : _day;

            _dayChanged = true;
        }
        
        private void AddMonth(Int32 amount, Boolean rollOver = false)
        {
            _month += amount;

            // Same scheme as AddDay, with the range 1 to 12.
            if (_month > 12)
                _month = rollOver ? 1 : 12;
            else if (_month < 1)
                _month = rollOver ? 12 : _month;

            _monthChanged = true;
        }

        private void AddYear(Int32 amount, Boolean rollOver = false)
        {
            _year += amount;

            // Years run from 0 to 9999; with roll-over, 9999 + 1 wraps to 0 and 0 − 1 wraps to
            // 9999.
            if (_year > 9999)
                _year = rollOver ? 0 : 9999;
            else if (_year < 0)
                _year = rollOver ? 9999 : _year;

            _yearChanged = true;
        }

        private void UpdateBirthdateText()
        {
            // Setting Text resets the selection, so it is saved here and restored afterwards.
            var selectionIndex = birthdateInput.SelectionStart;
            var selectionLength = birthdateInput.SelectionLength;

            birthdateInput.SelectionChanged -= OnSelectionChanged;
            var text = string.Empty;

            // The format string of zeros pads to the segment width, so day 5 becomes 05 and year
            // 987 becomes 0987; an unchanged segment shows its placeholder letters.
            text += _dayChanged ? _day.ToString(new string('0', DayLength)) : new string(DayChar, DayLength);
            text += Splitter;
            text += _monthChanged ? _month.ToString(new string('0', MonthLength)) : new string(MonthChar, MonthLength);
            text += Splitter;
            text += _yearChanged ? _year.ToString(new string('0', YearLength)) : new string(YearChar, YearLength);

            birthdateInput.Text = text;


            birthdateInput.SelectionStart = selectionIndex;
            birthdateInput.SelectionLength = selectionLength;
            birthdateInput.SelectionChanged += OnSelectionChanged;
        }
    }
}
