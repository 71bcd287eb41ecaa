/*
 * A modal dialog that takes a date and a time from two separate pickers and, on OK, joins them
 * into SelectedDateTime, which the caller reads after a true DialogResult.
 */
using System;
using System.Windows;

namespace SyvaNix.Views
{
    public partial class DateTimeDialog : Window
    {
        public DateTime SelectedDateTime { get; private set; }

        public DateTimeDialog(string title, DateTime defaultTime)
        {
            InitializeComponent();
            TitleText.Text = title; // Set the custom title
            DateInput.SelectedDate = defaultTime.Date;
            TimeInput.SelectedTime = defaultTime;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (DateInput.SelectedDate.HasValue && TimeInput.SelectedTime.HasValue)
            {
                var date = DateInput.SelectedDate.Value;
                var time = TimeInput.SelectedTime.Value;

                // Year, month and day come from the date picker, and hour, minute and second from
                // the time picker, so milliseconds are dropped and Kind is Unspecified.
                SelectedDateTime = new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second);
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please select both a date and a time.");
            }
        }
    }
}
