using System;
using System.Collections.Generic;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Interfaces.Cacheable;
using ReactiveUI.Fody.Helpers;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// OpenGlSceneDescription with typed properties
    /// </summary>
    public sealed class OpenGlSceneDescription
    {
        /// <summary>
        /// The scene type
        /// </summary>
        public OpenGlScenesEnum Scene { get; init; }

        /// <summary>
        /// The available parameters for this scene
        /// </summary>
        public IEnumerable<OpenGlSceneParameter> Parameters { get; init; } = Array.Empty<OpenGlSceneParameter>();
    }

    /// <summary>
    /// Represents a parameter for OpenGL scenes (ISF inputs, shader parameters, etc.)
    /// </summary>
    public sealed record OpenGlSceneParameter
    {
        /// <summary>
        /// Record equality compares fields, so two parameters are equal when both their name and
        /// value match.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance of the OpenGlSceneParameter class.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The initial value (0-255)</param>
        public OpenGlSceneParameter(string name, byte value = 0)
        {
            // Throws for a null or empty name, so every parameter always has a usable name.
            Guard.IsNotNullOrEmpty(name);
            _name = name;
            // Because the type is byte, the value is always within 0 to 255.
            Value = value;
        }

        /// <summary>
        /// Gets the parameter name
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Gets or sets the parameter value (0-255) that can drive LEDs directly
        /// </summary>
        public byte Value { get; set; } 
        
        

    }
