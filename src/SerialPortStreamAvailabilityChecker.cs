using System;
using System.Threading;
using RJCP.IO.Ports;
using Utils;

namespace USBClassLibrary
{
	public class SerialPortStreamAvailabilityChecker
    {
        private SerialPortStream _sp;
        public enum Step {Idle, Testing, Cleaning, Done };
        private Step _step;
        private Utils.DataUtils.TriStateBool _is_available;

        public string name { get; protected set; }

        public SerialPortStreamAvailabilityChecker(string name_)
        {
            name = name_;
        }

        /// <summary>
        /// A finalizer must not throw, so any failure while closing the port is swallowed.
        /// </summary>
        ~SerialPortStreamAvailabilityChecker()
        {
            try
            {
                if (_sp != null  && _sp.IsOpen) _sp.Close();
            }
            catch { };
            _sp = null;
        }

        public bool IsAvailable()
        {
            // Each call makes a new stream and resets the result to Unknown, so the waiter never
            // accepts an outcome from an earlier call.
            _sp = new SerialPortStream(name);            
            _is_available = Utils.DataUtils.TriStateBool.Unknown;
            Thread thread_test = new Thread(this.TestAvailability);
            thread_test.Start();

            // Blocks the caller for at most 500 ms while the test thread opens and closes the
            // port.
            Utils.Waiter.WaitForConditionWithTimeout(this._is_available_Updated, 500);

            return (_is_available == Utils.DataUtils.TriStateBool.True);
        }

        private bool _is_available_Updated()
        {
            bool bupdated = false;
            if (_is_available == Utils.DataUtils.TriStateBool.False)
            {
                // it is definitly false if its still False after we tried... no need to wait for full cleanup (which could never happen\
                bupdated = true;
            }
            else if (_is_available == Utils.DataUtils.TriStateBool.True && _step == SerialPortStreamAvailabilityChecker.Step.Done)
            {
                // only claim it is available after closing has been finised, so its the calling classes job that it actually can be used (and no other thread has already grabbed it)
                bupdated = true;
            }
            return bupdated;
        }

        private void TestAvailability()
        {
            _step = Step.Testing;
            try
            {
                _sp.Open();
                if (_sp.IsOpen)
                {

                    // Set before closing; the waiter accepts True only once the step reaches Done.
                    _is_available = Utils.DataUtils.TriStateBool.True;

                    _step = Step.Cleaning;

                    _sp.Close();
                }
                else
                {
                    _is_available = Utils.DataUtils.TriStateBool.False;
                }
            }

            catch (System.Exception)
            {
                _is_available = Utils.DataUtils.TriStateBool.False;
            }
            // Reached on success and failure alike, including when Open throws.
            _step = Step.Done;
        }
    }
}
