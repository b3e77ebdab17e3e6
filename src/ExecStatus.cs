namespace FFMetrics
{
    /// <summary>
    /// Result of one FF.Exec run: Code is the exit code (>= 0) or -1 start error, -2 timeout,
    /// -3 not exited.
    /// </summary>
    public class ExecStatus
    {
        public int Code { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
    }
}
