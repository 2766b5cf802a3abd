/*
 * Maps a game process's exit code and captured output lines to a user-facing message by checking
 * groups of text markers in a fixed order. The first group with any match wins. For example,
 * output containing both "OutOfMemoryError" and "UnsupportedClassVersionError" gets the Java
 * incompatibility message, because that group is checked earlier. When no marker matches, the
 * message includes the exit code.
 */
namespace TelleLor.Application.Launching;

public static class MinecraftFailureMessageResolver
{
    public static string Resolve(int exitCode, IReadOnlyList<string> output)
    {
        if (Contains(output, "JAVA_SPECIFICATION_VERSION_AS_ENUM")
            || Contains(output, "Exception in class transformer")
            || Contains(output, "getSystemClassLoader cannot be called")
            || Contains(output, "EXPAND_FRAMES"))
        {
            return "Falló la compatibilidad de Java con un componente del juego. Comprueba la actualización de Spars; repetir el arranque no repara este fallo.";
        }
        if (Contains(output, "maximum representable size") || Contains(output, "Invalid maximum heap size"))
            return "Java es de 32 bits. Activa Memoria automática o instala Java 8 de 64 bits.";
        if (Contains(output, "Could not reserve enough space"))
            return "Java no pudo reservar RAM. Activa Memoria automática.";
        // This comes after the heap-size and reservation markers, so output that contains both
        // gets the more specific message.
        if (Contains(output, "Could not create the Java Virtual Machine"))
            return "Java no pudo iniciar. Detecta Java otra vez en Ajustes.";
        if (Contains(output, "UnsupportedClassVersionError") || Contains(output, "has been compiled by a more recent version of the Java Runtime"))
            return "Java incompatible. Ajustes → Java → selecciona Java 8 de 64 bits.";
        if (Contains(output, "OutOfMemoryError") || Contains(output, "Java heap space"))
            return "Minecraft se quedó sin RAM. Ajustes → Memoria → aumenta 512 MB.";
        if (Contains(output, "Pixel format not accelerated") || Contains(output, "OpenGL context") || Contains(output, "OpenGLException"))
            return "Falló el controlador gráfico. Actualiza el driver de tu GPU.";
        // The "Can't load" and "native" markers must both occur somewhere in the output, not
        // necessarily on the same line.
        if (Contains(output, "UnsatisfiedLinkError") || Contains(output, "no lwjgl") || (Contains(output, "Can't load") && Contains(output, "native")))
            return "No cargaron los archivos nativos. Selecciona Java 8 de 64 bits.";
        if (Contains(output, "Could not find or load main class") || Contains(output, "ClassNotFoundException") || Contains(output, "NoClassDefFoundError"))
            return "No se pudo cargar un componente del juego. Puede faltar un archivo o fallar su inicialización; revisa el diagnóstico y la actualización de Spars.";
        return $"Minecraft cerró con error {exitCode}. Diagnóstico enviado automáticamente.";
    }

    /// <summary>
    /// Performs a case-insensitive substring search over each line, starting from the last, and
    /// returns true on the first hit; an empty list returns false. Each call rescans the whole
    /// output.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> output, string value)
    {
        for (var index = output.Count - 1; index >= 0; index--)
        {
            if (output[index].Contains(value, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
