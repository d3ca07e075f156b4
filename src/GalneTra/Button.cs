/*
 * Keeps an on/off state and raises ButtonTurnedOn or ButtonTurnedOff on every assignment to State,
 * even when the value is unchanged.
 */
using WebApi;
using System;

namespace GalneTra
{
    public class Button : WebControl
    {
        public event EventHandler ButtonTurnedOff;
        public event EventHandler ButtonTurnedOn;

        private bool m_state = false;
        public bool State
        {
            get
            {
                return m_state;
            }
            set
            {
                // The field is set before an event is raised, so handlers that read State see the
                // new value; the sender passed is null.
                m_state = value;

                if (m_state)
                {
                    if (ButtonTurnedOn != null)
                        ButtonTurnedOn(null, new EventArgs());
                }
                else
                {
                    if (ButtonTurnedOff != null)
                        ButtonTurnedOff(null, new EventArgs());
                }
            }
        }
    }
}
