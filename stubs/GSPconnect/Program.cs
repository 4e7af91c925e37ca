// STAND-IN for GSPconnect, the GSPro connector, used by the tests on Linux: a plain program whose
// process name is GSPconnect and that stays up until it is closed (Ctrl+C, SIGTERM) or killed, so
// launching, stopping, the restarts and the watchdog run here against a real process.
Thread.Sleep(Timeout.Infinite);
