# Stand-in upgrade script (the Envoy stand-in does not run it).
