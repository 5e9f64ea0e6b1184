/*
 * The stages of the cleanup flow, from not measured to done.
 */
namespace Drarimex.App.ViewModels;

public enum CleanupStage { NotMeasured, Measuring, Ready, Confirming, Cleaning, Done }
