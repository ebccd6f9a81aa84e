/*
 * Starts the host. It binds the AgentHosting section into the agent core options, creates the
 * database schema if it is missing, maps the agent API and runs.
 */
using PelmeTro.AgentHosting;
using PelmeTro.Infrastructure.Data;

var builder = WebApplication.CreateBuilder(args);

var hosting = builder.Configuration.GetSection("AgentHosting");
builder.Services.AddAgentCore(builder.Configuration, o =>
{
    hosting.Bind(o);
    // Uses the host's content root only when configuration left this option unset.
    o.ContentRootPath ??= builder.Environment.ContentRootPath;
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database does not exist yet; it applies no
    // migrations.
    scope.ServiceProvider.GetRequiredService<PelmeTroDbContext>().Database.EnsureCreated();
}

app.MapAgentApi();
app.Run();

public partial class Program;
