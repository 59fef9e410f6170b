/*
 * Marks the server as launched, then starts an executable under the data folder, logging an error
 * if that fails.
 */
using UnityEngine;

public class Launch_Server {
    public static bool serverLaunched;

    public static void StartServer() {
        serverLaunched = true;

        try {
            System.Diagnostics.Process.Start(Application.dataPath + "/Server_&_Admin_tool/App~/Admin.exe");
        } catch {
            Debug.LogError("Error launching server");
        }
    }
}
