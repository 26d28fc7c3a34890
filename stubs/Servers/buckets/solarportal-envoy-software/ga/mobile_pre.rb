# Stand-in start script (the Envoy stand-in does not run it).
