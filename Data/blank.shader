placeholder: a blank shader
