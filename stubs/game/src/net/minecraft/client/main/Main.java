// Stand-in for the Minecraft 1.8.9 client entry point: it only echoes what the launcher passes in.
package net.minecraft.client.main;

import java.io.File;
import java.nio.file.Files;

public final class Main {
    private static final String NATIVE_TWEAKER = "pro.spars.client.integration.SparsNativeTweaker";

    private Main() {
    }

    public static void main(String[] args) {
        System.exit(run("net.minecraft.client.main.Main", args));
    }

    /** Shared by both entry points; returns the process exit code. */
    public static int run(String entryPoint, String[] args) {
        System.out.println("[stub] Minecraft 1.8.9 stand-in started through " + entryPoint
                + " on Java " + System.getProperty("java.version"));
        String username = null;
        boolean nativeTweaker = false;
        for (int i = 0; i < args.length; i++) {
            System.out.println("[stub] arg: " + args[i]);
            if (i + 1 < args.length) {
                if ("--username".equals(args[i])) {
                    username = args[i + 1];
                }
                if ("--tweakClass".equals(args[i]) && NATIVE_TWEAKER.equals(args[i + 1])) {
                    nativeTweaker = true;
                }
            }
        }

        String statePath = System.getProperty("spars.cosmetics.state");
        if (statePath != null) {
            System.out.println("[stub] spars.cosmetics.state = " + statePath);
            File state = new File(statePath);
            if (state.isFile()) {
                try {
                    System.out.println("[stub] cosmetics state contents:");
                    String text = new String(Files.readAllBytes(state.toPath()), "UTF-8");
                    System.out.print(text);
                    if (!text.endsWith("\n")) {
                        System.out.println();
                    }
                } catch (Exception e) {
                    System.out.println("[stub] could not read the cosmetics state: " + e);
                }
            } else {
                System.out.println("[stub] cosmetics state file does not exist");
            }
        }

        if (nativeTweaker) {
            System.out.println("TelleLor Native core loaded");
        }
        System.out.flush();

        if ("Crash".equals(username)) {
            System.err.println("java.lang.OutOfMemoryError: Java heap space");
            System.err.flush();
            return 1;
        }

        int seconds = 3;
        String configured = System.getenv("STUB_GAME_SECONDS");
        if (configured != null && configured.trim().length() > 0) {
            try {
                seconds = Integer.parseInt(configured.trim());
            } catch (NumberFormatException e) {
                System.out.println("[stub] ignoring STUB_GAME_SECONDS=" + configured);
            }
        }
        try {
            if (seconds <= 0) {
                System.out.println("[stub] running until killed");
                System.out.flush();
                while (true) {
                    Thread.sleep(60000L);
                }
            }
            System.out.println("[stub] running for " + seconds + " s");
            System.out.flush();
            Thread.sleep(seconds * 1000L);
        } catch (InterruptedException e) {
            Thread.currentThread().interrupt();
        }
        System.out.println("[stub] Stopping!");
        return 0;
    }
}
