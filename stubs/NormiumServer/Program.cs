// Stand-in for the Normium chat and sign-in service and for a Dify server: see NormiumStub.cs.
NormiumStub.Create(args).Run();
