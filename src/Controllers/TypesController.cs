using System;
using System.Threading;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using PelmeTro.API.Services;

namespace PelmeTro.API.Controllers;

/// <summary>
/// Controller for managing principal type registries.
/// Provides endpoints to query type trees and create new subtypes.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Tags("Types")]
public class TypesController : ControllerBase
{
    private readonly TypeRegistryService _registry;
    private readonly ILogger<TypesController> _logger;

    public TypesController(TypeRegistryService registry, ILogger<TypesController> logger)
    {
        _registry = registry;
        _logger = logger;
    }

    /// <summary>
    /// Get the full type tree for a registry (embedded, community, or local).
    /// </summary>
    [HttpGet("{registry}")]
    [ProducesResponseType(typeof(TypeTreeNode), 200)]
    public ActionResult<TypeTreeNode> GetTree(string registry)
    {
        // GetTree only rejects a blank name; any other registry string is passed through
        // unchecked, and the service decides what an unknown name yields.
        if (string.IsNullOrWhiteSpace(registry))
        {
            return BadRequest("Registry is required");
        }

        var tree = _registry.GetRegistryTree(registry);
        return Ok(tree);
    }

    /// <summary>
    /// Create a new subtype in the specified registry (community or local only).
    /// </summary>
    [HttpPost("{registry}")]
    [ProducesResponseType(typeof(object), 200)]
    [ProducesResponseType(400)]
    public ActionResult<object> CreateSubtype(
        string registry,
        [FromBody] CreateSubtypeRequest request,
        CancellationToken cancellationToken)
    {
        // The comparison is exact and case-sensitive, so "Local" or "COMMUNITY" is rejected; the
        // embedded registry can never be extended through this endpoint.
        if (registry != "community" && registry != "local")
        {
            return BadRequest("Only 'community' or 'local' registry allowed");
        }

        // The request properties default to empty strings, so a body that omits these fields fails
        // here with 400 rather than reaching the service.
        if (string.IsNullOrWhiteSpace(request.ParentType))
        {
            return BadRequest("ParentType is required");
        }

        if (string.IsNullOrWhiteSpace(request.ChildLevel))
        {
            return BadRequest("ChildLevel is required");
        }

        // The service reports bad input or a conflicting state by throwing; both exception kinds
        // become 400 with the exception message as the body.
        try
        {
            var principalType = _registry.AddSubtype(
                registry,
                request.ParentType,
                request.ChildLevel);

            _logger.LogInformation(
                "Created subtype {Type} in {Registry}",
                principalType.Value,
                registry);

            // The response echoes the registry recorded on the created type, not the route value,
            // so the client sees where the service actually placed it.
            return Ok(new
            {
                type = principalType.Value,
                registry = principalType.Registry,
                hierarchy = principalType.Hierarchy
            });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
    }
}

/// <summary>
/// Request body for creating a new type subtype.
/// </summary>
public class CreateSubtypeRequest
{
    /// <summary>
    /// Parent type in dot-notation, e.g. "Principal.Agent.PersonalAgent".
    /// </summary>
    public string ParentType { get; set; } = "";

    /// <summary>
    /// Child level name to append, e.g. "PrivateAutonomous".
    /// </summary>
    public string ChildLevel { get; set; } = "";
}
