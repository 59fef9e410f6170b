// Stands in for the outside servers that the Admin and the visualization call: starts them as one web program.
Services.ServicesApp.Build(args).Run();
