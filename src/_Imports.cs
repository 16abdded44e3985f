/*
 * Global using directives that make these namespaces available in every file of the project.
 */
global using System.Diagnostics;
global using System.Diagnostics.CodeAnalysis;
global using System.Numerics;
global using System.Timers;
global using Pelremex.Entities;
global using Pelremex.Entities.Basic;
global using Pelremex.Entities.Basic.UI;
global using Pelremex.Entities.Basic.UI.Board;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.JSInterop;

#pragma warning disable IDE1006 // Estilos de nomenclatura
/// <summary>
/// Holds no state; its single protected method does nothing.
/// </summary>
public class _Imports
{
    protected void Execute() { }
}
