/*
 * Passes a click on its button to FunTargetSelectBetManager after playing the click sound, using
 * the index that manager assigned when creating the button.
 */
using UnityEngine;
using UnityEngine.UI;

public class FunTargetSelectButtonManager : MonoBehaviour
{
    public FunTargetSelectBetManager selectBetManager;
    public Button btn;
    public Text betAmountText;
    public int index;
    
    void Start()
    {
        btn.onClick.AddListener(() =>{
            selectButton(index);
        });
    }
    
    // Update is called once per frame
    void Update()
    {
        
    }
    
    public void selectButton(int index){
        SoundManager.instance.PlayClick();
        selectBetManager.selectButton(index);
    }
}
