// Blank placeholder: no renderer runs here, so the shader has no body.
shader_type canvas_item;
