// Stand-in for the LaunchWrapper entry point of Minecraft 1.8.9; it runs the stub client's logic.
package net.minecraft.launchwrapper;

import net.minecraft.client.main.Main;

public final class Launch {
    private Launch() {
    }

    public static void main(String[] args) {
        System.exit(Main.run("net.minecraft.launchwrapper.Launch", args));
    }
}
