/**
 * Stand-in for the Stratix game client, which is a separate Java game and is not part of this
 * repository. The launcher bundles the jar built from this file; it prints the arguments it was
 * started with, one a line, and exits.
 */
public final class Stratix {
    public static void main(String[] args) {
        for (String argument : args) {
            System.out.println(argument);
        }
    }
}
