// Stand-in for a Minecraft server (a game's server is not rebuilt). It speaks the vanilla console
// and log line format, takes players on its game port (a TCP client whose first line is its name)
// and answers RCON, so the manager's own parsing, commands and RCON client run on it unchanged.
// layout.sh builds it into server.jar and lays out a pack around it.
import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.text.SimpleDateFormat;
import java.util.*;
import java.util.regex.*;
import java.util.zip.ZipFile;

public class Server {
    static final Properties props = new Properties();
    static final Map<String, Socket> online = new TreeMap<>(String.CASE_INSENSITIVE_ORDER);
    static final Set<String> whitelist = new TreeSet<>(String.CASE_INSENSITIVE_ORDER);
    static final Map<String, String> banned = new TreeMap<>(String.CASE_INSENSITIVE_ORDER);
    static PrintStream out;
    static PrintWriter logFile;
    static int nextEntityId = 100;

    public static void main(String[] args) throws Exception {
        long start = System.nanoTime();
        out = new PrintStream(new FileOutputStream(FileDescriptor.out), true, "UTF-8");
        Files.createDirectories(Paths.get("logs"));
        logFile = new PrintWriter(new OutputStreamWriter(new FileOutputStream("logs/latest.log", true), StandardCharsets.UTF_8), true);
        try (Reader r = new InputStreamReader(new FileInputStream("server.properties"), StandardCharsets.UTF_8)) { props.load(r); }
        catch (IOException e) { }

        info("Starting minecraft server version 1.20.1");
        if (!readText("eula.txt").contains("eula=true")) {
            info("You need to agree to the EULA in order to run the server. Go to eula.txt for more info.");
            System.exit(1);
        }
        info("Loading properties");
        info("Default game type: SURVIVAL");
        loadMods();
        whitelist.addAll(readEntries("whitelist.json").keySet());
        banned.putAll(readEntries("banned-players.json"));

        int port = intProp("server-port", 25565);
        info("Starting Minecraft server on *:" + port);
        ServerSocket game = new ServerSocket();
        try {
            game.setReuseAddress(true);
            game.bind(new InetSocketAddress(port));
        } catch (IOException e) {
            log("Server thread", "WARN", "**** FAILED TO BIND TO PORT!");
            log("Server thread", "WARN", "The exception was: " + e);
            log("Server thread", "WARN", "Perhaps a server is already running on that port?");
            info("Stopping server");
            System.exit(1);
        }
        info("Preparing level \"world\"");
        for (String world : new String[] { "world", "world_nether", "world_the_end" }) {
            Path levelDat = Paths.get(world, "level.dat");
            if (!Files.exists(levelDat)) {
                Files.createDirectories(levelDat.getParent());
                Files.write(levelDat, ("level " + world + "\n").getBytes(StandardCharsets.UTF_8));
            }
        }
        info("Preparing start region for dimension minecraft:overworld");
        info(String.format(Locale.ROOT, "Done (%.3fs)! For help, type \"help\"", (System.nanoTime() - start) / 1e9));
        daemon("Server connection", () -> { while (true) { try { Socket s = game.accept(); daemon("Netty Server IO", () -> player(s)); } catch (IOException e) { return; } } });
        if ("true".equals(props.getProperty("enable-rcon"))) startRcon();

        BufferedReader console = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = console.readLine()) != null) handle(line.trim());
        handle("stop");
    }

    static synchronized void log(String thread, String level, String text) {
        raw("[" + new SimpleDateFormat("HH:mm:ss").format(new Date()) + "] [" + thread + "/" + level + "]: " + text);
    }

    static void info(String text) { log("Server thread", "INFO", text); }

    /** A line as a stack trace prints it: no timestamp. */
    static synchronized void raw(String line) {
        out.println(line);
        logFile.println(line);
    }

    static void daemon(String name, Runnable body) {
        Thread t = new Thread(body, name);
        t.setDaemon(true);
        t.start();
    }

    static int intProp(String key, int fallback) {
        try { return Integer.parseInt(props.getProperty(key, "").trim()); } catch (NumberFormatException e) { return fallback; }
    }

    static String readText(String file) {
        try { return new String(Files.readAllBytes(Paths.get(file)), StandardCharsets.UTF_8); } catch (IOException e) { return ""; }
    }

    static void loadMods() {
        File[] jars = new File("mods").listFiles((dir, name) -> name.endsWith(".jar"));
        if (jars == null) return;
        Arrays.sort(jars);
        for (File jar : jars) {
            try (ZipFile zip = new ZipFile(jar)) {
                log("main", "INFO", "Found mod file " + jar.getName());
            } catch (IOException e) {
                log("main", "ERROR", "Failed to load mod file " + jar.getName());
                StringWriter trace = new StringWriter();
                e.printStackTrace(new PrintWriter(trace));
                for (String line : trace.toString().split("\\R")) raw(line);
            }
        }
    }

    // ---- whitelist.json and banned-players.json: arrays of objects with at least a name ----

    static Map<String, String> readEntries(String file) {
        Map<String, String> entries = new LinkedHashMap<>();
        Matcher object = Pattern.compile("\\{[^}]*\\}").matcher(readText(file));
        while (object.find()) {
            String name = field(object.group(), "name");
            if (name != null) entries.put(name, Optional.ofNullable(field(object.group(), "reason")).orElse("Banned by an operator."));
        }
        return entries;
    }

    static String field(String json, String key) {
        Matcher m = Pattern.compile("\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", Pattern.CASE_INSENSITIVE).matcher(json);
        return m.find() ? m.group(1).replace("\\\"", "\"").replace("\\\\", "\\") : null;
    }

    static String quote(String s) { return "\"" + s.replace("\\", "\\\\").replace("\"", "\\\"") + "\""; }

    static String uuid(String name) {
        return UUID.nameUUIDFromBytes(("OfflinePlayer:" + name).getBytes(StandardCharsets.UTF_8)).toString();
    }

    static void saveWhitelist() throws IOException {
        List<String> items = new ArrayList<>();
        for (String name : whitelist) items.add("{\"uuid\": " + quote(uuid(name)) + ", \"name\": " + quote(name) + "}");
        Files.write(Paths.get("whitelist.json"), ("[" + String.join(", ", items) + "]").getBytes(StandardCharsets.UTF_8));
    }

    static void saveBans() throws IOException {
        String created = new SimpleDateFormat("yyyy-MM-dd HH:mm:ss Z").format(new Date());
        List<String> items = new ArrayList<>();
        for (Map.Entry<String, String> ban : banned.entrySet())
            items.add("{\"uuid\": " + quote(uuid(ban.getKey())) + ", \"name\": " + quote(ban.getKey()) + ", \"created\": " + quote(created)
                + ", \"source\": \"Server\", \"expires\": \"forever\", \"reason\": " + quote(ban.getValue()) + "}");
        Files.write(Paths.get("banned-players.json"), ("[" + String.join(", ", items) + "]").getBytes(StandardCharsets.UTF_8));
    }

    // ---- console commands, from stdin and RCON ----

    static synchronized String handle(String command) {
        if (command.startsWith("/")) command = command.substring(1);
        if (command.isEmpty()) return "";
        String[] a = command.split("\\s+", 3);
        String name = a.length > 1 ? a[1] : null;
        List<String> reply = new ArrayList<>();
        try {
            switch (a[0]) {
                case "list":
                    reply.add("There are " + online.size() + " of a max of " + intProp("max-players", 20) + " players online: " + String.join(", ", online.keySet()));
                    break;
                case "stop":
                    info("Stopping the server");
                    info("Stopping server");
                    info("Saving players");
                    for (String player : new ArrayList<>(online.keySet())) kick(player, "Server closed");
                    info("Saving worlds");
                    System.exit(0);
                case "save-all":
                    reply.add("Saving the game (this may take a moment!)");
                    reply.add("Saved the game");
                    break;
                case "save-off":
                    reply.add("Automatic saving is now disabled");
                    break;
                case "save-on":
                    reply.add("Automatic saving is now enabled");
                    break;
                case "say":
                    reply.add("[Server] " + command.substring(3).trim());
                    break;
                case "whitelist":
                    String action = name == null ? "" : name;
                    String player = a.length > 2 ? a[2] : null;
                    if (action.equals("add") && player != null) {
                        reply.add(whitelist.add(player) ? "Added " + player + " to the whitelist" : "Player is already whitelisted");
                        saveWhitelist();
                    } else if (action.equals("remove") && player != null) {
                        reply.add(whitelist.remove(player) ? "Removed " + player + " from the whitelist" : "Player is not whitelisted");
                        saveWhitelist();
                    } else if (action.equals("list")) {
                        reply.add(whitelist.isEmpty() ? "There are no whitelisted players" : "There are " + whitelist.size() + " whitelisted player(s): " + String.join(", ", whitelist));
                    } else if (action.equals("reload")) {
                        whitelist.clear();
                        whitelist.addAll(readEntries("whitelist.json").keySet());
                        reply.add("Reloaded the whitelist");
                    } else reply.add("Unknown or incomplete command, see below for error");
                    break;
                case "ban":
                    if (name == null) { reply.add("Unknown or incomplete command, see below for error"); break; }
                    String reason = a.length > 2 ? a[2] : "Banned by an operator.";
                    banned.put(name, reason);
                    saveBans();
                    kick(name, "You are banned from this server.");
                    reply.add("Banned " + name + ": " + reason);
                    break;
                case "pardon":
                    if (name != null && banned.remove(name) != null) { saveBans(); reply.add("Unbanned " + name); }
                    else reply.add("Nothing changed. The player isn't banned");
                    break;
                case "kick":
                    String kickReason = a.length > 2 ? a[2] : "Kicked by an operator";
                    reply.add(name != null && kick(name, kickReason) ? "Kicked " + name + ": " + kickReason : "No player was found");
                    break;
                case "help":
                    reply.add("/ban <targets> [<reason>]");
                    reply.add("/kick <targets> [<reason>]");
                    reply.add("/list");
                    reply.add("/pardon <targets>");
                    reply.add("/save-all [flush]");
                    reply.add("/save-off");
                    reply.add("/save-on");
                    reply.add("/say <message>");
                    reply.add("/stop");
                    reply.add("/whitelist (add|list|reload|remove)");
                    break;
                default:
                    reply.add("Unknown or incomplete command, see below for error");
                    reply.add(command + "<--[HERE]");
            }
        } catch (IOException e) {
            log("Server thread", "ERROR", "Couldn't save: " + e);
        }
        for (String line : reply) info(line);
        return String.join("\n", reply);
    }

    // ---- players on the game port ----

    static synchronized boolean kick(String name, String reason) {
        Socket socket = online.remove(name);
        if (socket == null) return false;
        try { socket.getOutputStream().write((reason + "\n").getBytes(StandardCharsets.UTF_8)); socket.close(); } catch (IOException e) { }
        info(name + " lost connection: " + reason);
        info(name + " left the game");
        return true;
    }

    static void player(Socket socket) {
        String name = null;
        try {
            BufferedReader in = new BufferedReader(new InputStreamReader(socket.getInputStream(), StandardCharsets.UTF_8));
            String first = in.readLine();
            if (first == null || !first.trim().matches("\\w{1,16}")) { socket.close(); return; }
            String address = "/" + socket.getInetAddress().getHostAddress() + ":" + socket.getPort();
            String refusal = null;
            synchronized (Server.class) {
                String candidate = first.trim();
                if (banned.containsKey(candidate)) refusal = "You are banned from this server.";
                else if ("true".equals(props.getProperty("white-list")) && !whitelist.contains(candidate)) refusal = "You are not white-listed on this server!";
                else if (online.size() >= intProp("max-players", 20)) refusal = "The server is full!";
                if (refusal != null) info("Disconnecting " + candidate + " (" + address + "): " + refusal);
                else {
                    name = candidate;
                    online.put(name, socket);
                    info(name + "[" + address + "] logged in with entity id " + nextEntityId++ + " at (0.5, 64.0, 0.5)");
                    info(name + " joined the game");
                }
            }
            if (refusal != null) {
                socket.getOutputStream().write((refusal + "\n").getBytes(StandardCharsets.UTF_8));
                socket.close();
                return;
            }
            while (in.readLine() != null) { }
        } catch (IOException e) {
        } finally {
            synchronized (Server.class) {
                if (name != null && online.get(name) == socket) {
                    online.remove(name);
                    info(name + " lost connection: Disconnected");
                    info(name + " left the game");
                }
            }
        }
    }

    // ---- RCON: little-endian length, id, type, body, two zero bytes ----

    static void startRcon() throws IOException {
        int port = intProp("rcon.port", 25575);
        ServerSocket listener = new ServerSocket();
        listener.setReuseAddress(true);
        listener.bind(new InetSocketAddress(port));
        info("Starting remote control listener");
        info("Thread RCON Listener started");
        info("RCON running on 0.0.0.0:" + port);
        daemon("RCON Listener #1", () -> { while (true) { try { Socket c = listener.accept(); daemon("RCON Client", () -> rconClient(c)); } catch (IOException e) { return; } } });
    }

    static void rconClient(Socket client) {
        String password = props.getProperty("rcon.password", "");
        boolean authenticated = false;
        log("RCON Listener #1", "INFO", "Thread RCON Client " + client.getInetAddress() + " started");
        try (Socket c = client) {
            DataInputStream in = new DataInputStream(c.getInputStream());
            OutputStream out = c.getOutputStream();
            while (true) {
                int length = Integer.reverseBytes(in.readInt());
                int id = Integer.reverseBytes(in.readInt());
                int type = Integer.reverseBytes(in.readInt());
                byte[] body = new byte[length - 10];
                in.readFully(body);
                in.readFully(new byte[2]);
                String text = new String(body, StandardCharsets.UTF_8);
                if (type == 3) {
                    authenticated = !password.isEmpty() && password.equals(text);
                    sendPacket(out, authenticated ? id : -1, 2, "");
                } else if (type == 2 && authenticated) {
                    sendPacket(out, id, 0, handle(text));
                } else {
                    sendPacket(out, -1, 2, "");
                }
            }
        } catch (IOException e) {
            log("RCON Client", "INFO", "Thread RCON Client " + client.getInetAddress() + " shutting down");
        }
    }

    static void sendPacket(OutputStream out, int id, int type, String body) throws IOException {
        byte[] bytes = body.getBytes(StandardCharsets.UTF_8);
        java.nio.ByteBuffer packet = java.nio.ByteBuffer.allocate(14 + bytes.length).order(java.nio.ByteOrder.LITTLE_ENDIAN);
        packet.putInt(10 + bytes.length).putInt(id).putInt(type).put(bytes).put((byte) 0).put((byte) 0);
        out.write(packet.array());
        out.flush();
    }
}
