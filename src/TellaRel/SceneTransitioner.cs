using System;
using System.Collections;
using System.Threading;
using Cysharp.Threading.Tasks;
using valrovia.ViewSystem;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TellaRel
{
    /// <summary>
    /// A prefab loaded from Resources that shows a spinner, runs the work, then hides the spinner
    /// and destroys itself.
    /// </summary>
    public class SceneTransitioner : MonoBehaviour
    {
       private const string sceneTransitionerPrefabResourcePath = "SceneTransitioner";

       private Func<YieldInstruction> operation;
       private Func<CancellationToken, IProgress<float>, UniTask> task;
       private CancellationToken cancellationToken;
       private IProgress<float> progress;

       [SerializeField] private View spinnerScreen;
       [SerializeField] private float pause;

       /// <summary>
       /// Starts a scene transition with the provided scene loading operation.
       /// </summary>
       /// <param name="loadOperation">Operation to run between transition animations.</param>
       /// <param name="pause">Time span to pause between transition animations.</param>
       public static void Start(Func<YieldInstruction> loadOperation, float pause = 0f)
       {
              // Needs a SceneTransitioner prefab at Resources/SceneTransitioner, otherwise
              // Instantiate gets null.
              var sceneTransitioner = Object.Instantiate(Resources.Load<SceneTransitioner>(sceneTransitionerPrefabResourcePath));
              sceneTransitioner.operation = loadOperation;
              sceneTransitioner.pause = pause;
              sceneTransitioner.StartTransition();
       }
       
       /// <summary>
       /// Starts a scene transition with the provided scene loading operation.
       /// </summary>
       /// <param name="task">Task to run between transition animations.</param>
       /// <param name="cancellationToken">Abort the task.</param>
       /// <param name="progress">Report 0-1f progress of the task.</param>
       /// <param name="pause">Time span to pause between transition animations.</param>
       public static void Start(Func<CancellationToken, IProgress<float>, UniTask> task, CancellationToken cancellationToken = default, IProgress<float> progress = null, float pause = 0f)
       {
              var sceneTransitioner = Object.Instantiate(Resources.Load<SceneTransitioner>(sceneTransitionerPrefabResourcePath));
              sceneTransitioner.pause = pause;
              sceneTransitioner.task = task;
              sceneTransitioner.cancellationToken = cancellationToken;
              sceneTransitioner.progress = progress;
              sceneTransitioner.StartTransition();
       }

       private void Awake()
       {
              spinnerScreen.Visible = false;
       }

       /// <summary>
       /// Starts the transition defined by +Start+.
       /// </summary>
       public void StartTransition()
       {
              // Survives the scene load it drives. Destroy at the end is what removes it.
              DontDestroyOnLoad(gameObject);
              if (task != null)
              {
                     // The UniTask is fire-and-forget, so exceptions and cancellations are not
                     // seen by the caller.
                     TransitionTask().SuppressCancellationThrow();
              }
              else
              {
                     StartCoroutine(TransitionCoroutine());
              }
       }

       // Transition coroutine for 0.35f fade in, run operation, pause, 0.3f fade out.
       private IEnumerator TransitionCoroutine()
       {
              spinnerScreen.SetVisible(true);
              yield return new WaitForSeconds(0.35f);
              yield return operation.Invoke();
              yield return new WaitForSeconds(pause);
              spinnerScreen.SetVisible(false);
              yield return new WaitForSeconds(0.3f);
              Destroy(gameObject);
       }
       
       
       // Transition task for 0.35f fade in, run task, pause, 0.3f fade out.
       private async UniTask TransitionTask()
       {
              // The token is linked so the transition stops if the caller cancels it or the object
              // is destroyed.
              using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, this.GetCancellationTokenOnDestroy());

              try
              {
                     spinnerScreen.SetVisible(true);
                     await UniTask.Delay(350, cancellationToken: linkedTokenSource.Token);

                     // A cancelled task is swallowed here, but the delays after it use the same token
                     // and throw; the finally below still removes the transitioner.
                     await task.Invoke(linkedTokenSource.Token, progress).SuppressCancellationThrow();

                     await UniTask.Delay(TimeSpan.FromSeconds(pause), cancellationToken: linkedTokenSource.Token);

                     spinnerScreen.SetVisible(false);
                     await UniTask.Delay(300, cancellationToken: linkedTokenSource.Token);
              }
              finally
              {
                     Destroy(gameObject);
              }
       }
    }
}
