// STAND-IN for GSPro, the golf simulator, used by the tests on Linux: a plain program whose
// process name is GSPro and that stays up until it is closed (Ctrl+C, SIGTERM) or killed, so
// launching, stopping, the restarts and the watchdog run here against a real process.
Thread.Sleep(Timeout.Infinite);
