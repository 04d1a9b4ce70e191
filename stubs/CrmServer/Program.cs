// Stand-in for the workshop's CRM server: starts it where --urls says (default http://127.0.0.1:5080, from appsettings.json).
CrmServer.ServerApp.Build(args).Run();
