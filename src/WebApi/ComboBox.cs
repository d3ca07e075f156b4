/*
 * Adds an Id, an option list and a selected value to a button group, raising SelectedValueChanged
 * with a null sender on each assignment.
 */
using GalneTra;
using System;

namespace WebApi
{
    public class ComboBox : ButtonGroup
    {
        private string m_selectedValue;

        public EventHandler SelectedValueChanged;

        public string Id { get; set; }
        public string[] Options { get; set; }
        public string SelectedValue
        {
            get
            {
                return m_selectedValue;
            }
            set
            {
                // Any string is stored, including null or one absent from Options.
                m_selectedValue = value;

                if (SelectedValueChanged != null)
                    SelectedValueChanged(null, new EventArgs());
            }
        }
    }
}
