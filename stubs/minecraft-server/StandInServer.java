// 替身：代替 Minecraft 专用服务器 jar（游戏服务端不在这里重做）。只做插件用得到的部分：
// 检查 eula.txt，绑定 server-port，打印 Done 行，回答 list / say / stop。
import java.io.*;
import java.net.ServerSocket;
import java.nio.charset.StandardCharsets;
import java.util.Locale;
import java.util.Properties;

public class StandInServer {
    static PrintStream out;

    public static void main(String[] args) throws IOException {
        long start = System.nanoTime();
        out = new PrintStream(new FileOutputStream(FileDescriptor.out), true, "UTF-8");
        if (!"true".equals(load("eula.txt").getProperty("eula"))) {
            log("WARN", "You need to agree to the EULA in order to run the server. Go to eula.txt for more info.");
            System.exit(0);
        }
        Properties props = load("server.properties");
        int port = Integer.parseInt(props.getProperty("server-port", "25565").trim());
        ServerSocket socket;
        try {
            socket = new ServerSocket(port);
        } catch (IOException e) {
            log("WARN", "**** FAILED TO BIND TO PORT!");
            log("WARN", "The exception was: " + e);
            System.exit(1);
            return;
        }
        log("INFO", "Starting Minecraft server on *:" + port);
        if ("false".equals(props.getProperty("online-mode"))) {
            log("WARN", "**** SERVER IS RUNNING IN OFFLINE/INSECURE MODE!");
        }
        log("INFO", String.format(Locale.ROOT, "Done (%.3fs)! For help, type \"help\"", (System.nanoTime() - start) / 1e9));
        BufferedReader in = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        for (String line; (line = in.readLine()) != null; ) {
            line = line.trim();
            if (line.equals("stop")) {
                break;
            } else if (line.equals("list")) {
                log("INFO", "There are 0 of a max of 20 players online: ");
            } else if (line.startsWith("say ")) {
                log("INFO", "[Server] " + line.substring(4));
            } else {
                log("INFO", "Unknown or incomplete command, see below for error: " + line);
            }
        }
        log("INFO", "Stopping the server");
        socket.close();
        System.exit(0);
    }

    static Properties load(String file) {
        Properties p = new Properties();
        try (Reader r = new InputStreamReader(new FileInputStream(file), StandardCharsets.UTF_8)) {
            p.load(r);
        } catch (IOException e) {
            // 文件不存在：当作空
        }
        return p;
    }

    static void log(String level, String message) {
        out.printf("[%tT] [Server thread/%s]: %s%n", System.currentTimeMillis(), level, message);
    }
}
