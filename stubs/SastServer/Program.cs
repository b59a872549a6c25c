// Replacement for a SAST server's audit web service (SOAP 1.1), for examples and tests: see SastServerApp.
SastServer.SastServerApp.Create(args).Run();
