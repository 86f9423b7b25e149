/*
 * Gathers ISetting objects from the scene's controllers into one dictionary under fixed keys,
 * reloads them from SettingsFile once and writes them back when the application quits. Start fills
 * the dictionary. Loading waits for the first Update, so Start has already run and the keys exist.
 * SerializeString and LoadString move the same settings through UTF-8 text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using colibri.settings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HDRPQuickStart
{
    
    public class SettingsPersister : MonoBehaviour {

        public string SettingsFile;
        public bool loaded=false;

		private void Start()
		{

			// Each controller is found by object name, so objects named "Sun", "Camera",
			// "RootNode" and "UI" must exist and be active when Start runs.
			EnvironmentController environmentController = GameObject.Find("Sun").GetComponent<EnvironmentController>();
			CameraController cameraController = GameObject.Find("Camera").GetComponent<CameraController>();
			SceneLoader sceneLoader = GameObject.Find("RootNode").GetComponent<SceneLoader>();
			UIController UIController = GameObject.Find("UI").GetComponent<UIController>();

			// The dictionary key, not the field name, labels each value when saved (for example
			// "AutomaticIBLSunON" for AutomaticIBLSun), so keys must stay stable for saved
			// settings to load back.
			persistedParams["SafeFrame"] = UIController.SafeFrame;

			persistedParams["UseProxyLOD"] = sceneLoader.UseProxyLOD;
			persistedParams["UseNodePreviewLOD"] = sceneLoader.UseNodePreviewLOD;
			persistedParams["CosmosLoadLOD0"] = sceneLoader.CosmosLoadLOD0;

			persistedParams["ShadowsQuality"] = environmentController.ShadowsQuality;
			persistedParams["AutoExposureON"] = environmentController.AutoExposureON;
			persistedParams["AutomaticIBLSunON"] = environmentController.AutomaticIBLSun;
			persistedParams["DepthOfFieldON"] = environmentController.DepthOfFieldON;

			persistedParams["FlySpeed"] = cameraController.FlySpeed;
			persistedParams["MouseSensitivity"] = cameraController.MouseSensitivity;
			persistedParams["SmoothMovementDelay"] = cameraController.EaseOutDelay;
			persistedParams["TemporalAntialiasingON"] = cameraController.TemporalAntialiasingON;

			persistedParams["ToneMapMode"] = environmentController.ToneMapMode;
		}

        public string SerializeString()
        {
            var stream=new MemoryStream();
            serializer.Save(stream, persistedParams);
            // ToArray copies the whole buffer whatever the stream position is after saving.
            return Encoding.UTF8.GetString(stream.ToArray());
		}

        public void LoadString(string data)
        {
            Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(data));
            // Values are loaded into the existing setting objects in the dictionary, so the
            // controllers holding them see the new values.
            serializer.Load(stream, persistedParams);
        }

        
        void Update()
        {
            // The loaded flag makes this a one-time load; setting it before the call means a
            // failing load is not retried every frame.
            if(SettingsFile!=null && !loaded)
            {
                loaded = true;
                serializer.Load(SettingsFile, persistedParams);
            }
        }

		private void OnApplicationQuit() {

			// Saving is skipped when no file path is set.
			if (SettingsFile != null) 
			    serializer.Save(SettingsFile, persistedParams);
        }

        /// <summary>
        /// Shared by Start, the load and the save, so both directions use the same key set.
        /// </summary>
        Dictionary<string, ISetting> persistedParams = new Dictionary<string, ISetting>();
        SettingsSerializer serializer = new SettingsSerializer();

    }
}
