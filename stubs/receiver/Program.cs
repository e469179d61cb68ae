// Stand-in for the bundled screen-mirroring receiver (placeholder until issue 3 lands it).
static class Program { static int Main() { return 1; } }
